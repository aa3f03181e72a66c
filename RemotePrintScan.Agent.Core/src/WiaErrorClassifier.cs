namespace RemotePrintScan.Agent.Core;

public static class WiaErrorClassifier
{
    /// <summary>
    /// WIA errors that mean the scanner can't be reached through WIA right now, so another route
    /// may be taken: offline, busy, warming up, device communication, device locked, no device.
    /// </summary>
    private static readonly HashSet<int> Recoverable = new()
    {
        unchecked((int)0x80210005), unchecked((int)0x80210006), unchecked((int)0x80210007),
        unchecked((int)0x8021000A), unchecked((int)0x8021000D), unchecked((int)0x80210015)
    };

    public static bool IsRecoverable(int hresult) => Recoverable.Contains(hresult);
}
