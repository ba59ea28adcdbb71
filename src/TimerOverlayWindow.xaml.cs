/*
 * Shows a small topmost timer window that runs either as a stopwatch counting up from zero or as a
 * countdown from a set duration. Start, Pause and Reset drive a DispatcherTimer whose ticks add or
 * subtract the real time since the previous tick, and a countdown stops itself at zero. Win32
 * calls set the topmost position once the window handle exists and toggle the transparent extended
 * style, so the window can let mouse clicks pass through. Dragging works only while interaction is
 * enabled.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace VideoOverlay;

public partial class TimerOverlayWindow : Window
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20;
    private static readonly IntPtr HWND_BOTTOM = new IntPtr(-2);
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOACTIVATE = 0x0010;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(IntPtr hwnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hwnd, int nIndex, int dwNewLong);
    /// <summary>
    /// Ticks only refresh the display: each tick moves the time by the clock's time since the
    /// previous tick, since a DispatcherTimer tick comes late, never early.
    /// </summary>
    private readonly DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromMilliseconds(100)
    };

    private bool _isRunning;
    /// <summary>
    /// Set by Start and by each tick; Start resets it, so time spent paused is never counted.
    /// </summary>
    private DateTime _lastTickUtc;
    private TimerMode _mode = TimerMode.Stopwatch;
    private TimeSpan _elapsed = TimeSpan.Zero;
    /// <summary>
    /// Kept across mode changes; SetMode replaces it only for Countdown when a duration is given.
    /// </summary>
    private TimeSpan _countdownTarget = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Defaults to true; a value set before the window loads is applied by the Loaded handler.
    /// </summary>
    private bool _isInteractionEnabled = true;

    public TimerOverlayWindow()
    {
        InitializeComponent();
        _timer.Tick += Timer_Tick;
        Loaded += (_, _) =>
        {
            ApplyInteractionMode();
        };
        SourceInitialized += (_, _) =>
        {
            // SourceInitialized is the first point where the window handle exists for
            // SetWindowPos.
            EnsureTopMost();
        };
        UpdateDisplay();
    }

    public TimerMode Mode => _mode;
    public bool IsRunning => _isRunning;

    public void SetMode(TimerMode mode, TimeSpan? countdownDuration = null)
    {
        _mode = mode;
        // A Stopwatch call, or a Countdown call without a duration, keeps the previous target,
        // which is 5 minutes by default.
        if (mode == TimerMode.Countdown && countdownDuration.HasValue)
        {
            _countdownTarget = countdownDuration.Value;
        }

        // Switching mode always stops the timer and reloads the start value: zero for Stopwatch,
        // the target for Countdown.
        Reset();
        ModeLabel.Text = mode == TimerMode.Stopwatch ? "STOPWATCH" : "COUNTDOWN";
    }

    public void SetInteractionEnabled(bool enabled)
    {
        _isInteractionEnabled = enabled;
        ApplyInteractionMode();
    }

    public void Start()
    {
        _isRunning = true;
        // Stamping the time here means the first tick measures only from now, not from before the
        // last pause.
        _lastTickUtc = DateTime.UtcNow;
        _timer.Start();
    }

    public void Pause()
    {
        _isRunning = false;
        _timer.Stop();
    }

    public void Reset()
    {
        _isRunning = false;
        _timer.Stop();
        _elapsed = _mode == TimerMode.Countdown ? _countdownTarget : TimeSpan.Zero;
        UpdateDisplay();
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        var now = DateTime.UtcNow;
        var step = now - _lastTickUtc;
        _lastTickUtc = now;
        if (_mode == TimerMode.Stopwatch)
        {
            _elapsed = _elapsed.Add(step);
        }
        else
        {
            // For example, 2 s left and a 150 ms step gives 1.85 s; once the value reaches or
            // passes zero it is clamped to zero and paused.
            _elapsed = _elapsed.Subtract(step);
            if (_elapsed <= TimeSpan.Zero)
            {
                _elapsed = TimeSpan.Zero;
                Pause();
            }
        }

        UpdateDisplay();
    }

    private void UpdateDisplay()
    {
        // Hours come from TotalHours so they can exceed 23, and seconds are truncated, so 26 h 5
        // min 3.9 s shows as 26:05:03.
        TimerDisplay.Text = $"{(int)_elapsed.TotalHours:D2}:{_elapsed.Minutes:D2}:{_elapsed.Seconds:D2}";
    }

    private void ApplyInteractionMode()
    {
        // Before Loaded there may be no handle; the Loaded handler calls this method again.
        if (!IsLoaded) {
            return;
        }

        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero)
        {
            return;
        }

        if (_isInteractionEnabled)
        {
            // Reading the current extended style first keeps the other bits and changes only
            // WS_EX_TRANSPARENT, which decides whether mouse input hits this window or passes
            // through it.
            var exStyle = GetWindowLong(handle, GWL_EXSTYLE);
            SetWindowLong(handle, GWL_EXSTYLE, exStyle & ~WS_EX_TRANSPARENT);
        }
        else
        {
            var exStyle = GetWindowLong(handle, GWL_EXSTYLE);
            SetWindowLong(handle, GWL_EXSTYLE, exStyle | WS_EX_TRANSPARENT);
        }
    }

    public void EnsureTopMost()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle != IntPtr.Zero)
        {
            // Pastikan tetap di atas (HWND_TOPMOST = -1)
            SetWindowPos(handle, new IntPtr(-1), 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // With interaction off a click must not move the window, so DragMove is called only when
        // interaction is enabled.
        if (_isInteractionEnabled)
        {
            DragMove();
        }
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        Start();
    }

    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        Pause();
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        Reset();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
