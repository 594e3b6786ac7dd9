namespace ZalmeVel.Service.Control;

/// <summary>
/// One-shot flags from the control pipe or the heartbeat to the workers that poll them. Take
/// clears its flag, so one request starts at most one run, however often it was asked for.
/// </summary>
public static class ControlSignals
{
    private static int _supportBundle, _verify, _updateNow, _undo, _diagnostics;

    public static void RequestSupportBundle() => Interlocked.Exchange(ref _supportBundle, 1);
    public static void RequestVerify() => Interlocked.Exchange(ref _verify, 1);
    public static void RequestUpdateNow() => Interlocked.Exchange(ref _updateNow, 1);
    public static void RequestUndo() => Interlocked.Exchange(ref _undo, 1);
    public static void RequestDiagnostics() => Interlocked.Exchange(ref _diagnostics, 1);

    public static bool TakeSupportBundle() => Interlocked.Exchange(ref _supportBundle, 0) == 1;
    public static bool TakeVerify() => Interlocked.Exchange(ref _verify, 0) == 1;
    public static bool TakeUpdateNow() => Interlocked.Exchange(ref _updateNow, 0) == 1;
    public static bool TakeUndo() => Interlocked.Exchange(ref _undo, 0) == 1;
    public static bool TakeDiagnostics() => Interlocked.Exchange(ref _diagnostics, 0) == 1;
}
