namespace RemotePrintScan.Agent.Core;

/// <summary>
/// Central timeout policy for scanner driver work: one bound for driver
/// startup and a separate bound for the active scan.
/// </summary>
public static class ScannerTimeoutPolicy
{
    /// <summary>
    /// Startup and scanning have separate limits so a slow scan is not cut off by the shorter
    /// startup bound.
    /// </summary>
    public static readonly TimeSpan DriverStartTimeout = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan ActiveScanTimeout = TimeSpan.FromMinutes(5);
}
