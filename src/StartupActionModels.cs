/*
 * Defines the two kinds of startup action, the two timer modes and an editable startup action item
 * whose setters report each assignment.
 */
using System.ComponentModel;

namespace VideoOverlay
{
    public enum StartupActionType
    {
        AppOrShortcut = 0,
        WebLink = 1
    }

    public enum TimerMode
    {
        Stopwatch = 0,
        Countdown = 1
    }

    /// <summary>
    /// Each property raises PropertyChanged, so StartupConfigWindow saves on every edit.
    /// </summary>
    public sealed class StartupActionItem : INotifyPropertyChanged
    {
        private bool _isEnabled;
        private StartupActionType _type;
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        private string _target = string.Empty;

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool IsEnabled
        {
            get => _isEnabled;
            set { _isEnabled = value; OnPropertyChanged(nameof(IsEnabled)); }
        }

        public StartupActionType Type
        {
            get => _type;
            set { _type = value; OnPropertyChanged(nameof(Type)); }
        }

        public string Target
        {
            get => _target;
            set { _target = value; OnPropertyChanged(nameof(Target)); }
        }

        /// <summary>
        /// Setters call this without comparing old and new values, so assigning the same value
        /// again still raises PropertyChanged.
        /// </summary>
        private void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
