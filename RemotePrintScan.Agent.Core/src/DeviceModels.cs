using System.Text.Json;

namespace RemotePrintScan.Agent.Core;

/// <summary>
/// One printer or scanner as discovery reports it; CapabilitiesJson holds the provider's details
/// (for scanners, the routes that ScannerCompatibility writes).
/// </summary>
public sealed record LocalDevice(
    string SystemName,
    string Name,
    string Type,
    string Provider,
    bool IsDefault,
    bool IsOnline,
    bool? SupportsColor,
    bool? SupportsDuplex,
    string CapabilitiesJson);

/// <summary>
/// One route to a scanner: the provider (wia, twain, escl), its driver, the id it knows the scanner
/// by, and for TWAIN the data source manager (NewX64, New, Old).
/// </summary>
public sealed record ScannerEndpoint(
    string Provider,
    string Driver,
    string Id,
    string Name,
    string? TwainDsm);

/// <summary>
/// A scanner's capabilities JSON: the route label, the routes in priority order and the device's
/// identity.
/// </summary>
public sealed record ScannerCapabilities(
    string Providers,
    IReadOnlyList<ScannerEndpoint> Endpoints,
    DeviceIdentity? Identity);

public sealed record RequestedScannerEndpoint(bool Requested, ScannerEndpoint? Endpoint);

/// <summary>
/// Names one physical device: Kind says which id was used (hardware, port or system) and Value is
/// that id.
/// </summary>
public sealed record DeviceIdentity(string Provider, string Kind, string Value);

/// <summary>
/// One physical device as the setup shows it after installation.
/// </summary>
public sealed record InstalledEquipmentSummary(
    string Name,
    string Description,
    bool HasPrinter,
    bool HasScanner);

public interface IDeviceDiscovery
{
    IReadOnlyList<LocalDevice> ListPrinters();
    IReadOnlyList<LocalDevice> ListScanners();
}

public interface IScanProvider
{
    /// <summary>
    /// Scans with the job's settings (its settingsJson) and returns the path of the written file.
    /// </summary>
    Task<string> ScanAsync(JsonElement job, LocalDevice device, string outputPath, CancellationToken cancellationToken);
}
