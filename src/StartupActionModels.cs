namespace VideoOverlay
{
    /// <summary>
    /// Explicit values keep each number fixed even if members are reordered.
    /// </summary>
    public enum StartupActionType
    {
        AppOrShortcut = 0,
        WebLink = 1
    }

    /// <summary>
    /// default(TimerMode) is Stopwatch, the zero member.
    /// </summary>
    public enum TimerMode
    {
        Stopwatch = 0,
        Countdown = 1
    }
}
