namespace WpfApp1;

/// <summary>
/// One running copy at a time: the named mutex tells a second copy that one already runs, and the
/// named event lets it ask that copy to show its window.
/// </summary>
public static class SingleInstance
{
    private const string MutexName = "WpfApp1.SingleInstance";
    private const string ShowEventName = "WpfApp1.ShowWindow";

    /// <summary>
    /// Created owned by the calling thread, because App.OnExit releases it from that thread.
    /// <paramref name="created"/> is false when a running copy already holds the name.
    /// </summary>
    public static Mutex CreateMutex(out bool created) => new Mutex(true, MutexName, out created);

    /// <summary>
    /// Auto-reset, so one Set wakes the listener loop once instead of letting it spin.
    /// </summary>
    public static EventWaitHandle CreateShowEvent() =>
        new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);

    /// <summary>
    /// False when the running copy has no show event yet, so the caller can raise its window instead.
    /// </summary>
    public static bool SignalShow()
    {
        if (!EventWaitHandle.TryOpenExisting(ShowEventName, out var evt))
            return false;

        using (evt)
            evt.Set();
        return true;
    }
}
