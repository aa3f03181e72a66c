namespace RemotePrintScan.Agent.Core;

public static class WindowsDeviceIdentity
{
    /// <summary>
    /// Takes the most specific id given: the hardware (PnP) id, else the port, else the system
    /// name. Windows compares these ids ignoring case, so they are kept upper-case and trimmed
    /// and the same device gives the same identity on every discovery.
    /// </summary>
    public static DeviceIdentity Resolve(string provider, string systemName, string? hardwareId, string? port)
    {
        if (!string.IsNullOrWhiteSpace(hardwareId)) return new(provider, "hardware", hardwareId!.Trim().ToUpperInvariant());
        if (!string.IsNullOrWhiteSpace(port)) return new(provider, "port", port!.Trim().ToUpperInvariant());
        return new(provider, "system", systemName.Trim().ToUpperInvariant());
    }
}
