/*
 * Enumerates local printers and scanners on Windows and returns them as LocalDevice records, each
 * carrying a JSON metadata string with a resolved identity. Printers come from a WMI query of
 * Win32_Printer, and port, name and driver checks mark virtual printers as not selectable.
 * Scanners come from WIA devices, followed by NAPS2 profiles when the config enables them and the
 * console tool exists. WMI permission and query errors, and any WIA error, end that source's
 * listing with whatever was already collected.
 */
using System.Diagnostics;
using System.Management;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemotePrintScan.Agent.Core;

public sealed class WindowsDeviceDiscovery : IDeviceDiscovery
{
    private readonly AgentConfig cfg;
    public WindowsDeviceDiscovery(AgentConfig cfg) => this.cfg = cfg;
    public IReadOnlyList<LocalDevice> ListPrinters()
    {
        var list = new List<LocalDevice>();
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name,Default,WorkOffline,DriverName,PortName,Shared,PNPDeviceID FROM Win32_Printer");
            foreach (ManagementObject printer in searcher.Get())
            {
                var name = printer["Name"]?.ToString() ?? "";
                var driver = printer["DriverName"]?.ToString() ?? "";
                var port = printer["PortName"]?.ToString() ?? "";
                var pnpDeviceId = printer["PNPDeviceID"]?.ToString();
                var identity = WindowsDeviceIdentity.Resolve("windows", name, pnpDeviceId, port);
                var isVirtual = IsVirtualPrinter(name, driver, port);
                // Online unless WorkOffline is explicitly true, so a missing value counts as
                // online, while Default must be an explicit true; the printer name serves as both
                // id and display name.
                list.Add(new LocalDevice(name, name, "printer", "windows", printer["Default"] as bool? == true, (printer["WorkOffline"] as bool? != true), null, null, JsonSerializer.Serialize(new { driver, port, shared = printer["Shared"], isVirtual, isSelectable = !isVirtual, identity })));
            }
        }
        catch (ManagementException) { }
        catch (UnauthorizedAccessException) { }
        return list;
    }

    private static bool IsVirtualPrinter(string name, string driver, string port)
    {
        // These ports mark a printer as virtual whatever its name.
        if (port.Equals("PORTPROMPT:", StringComparison.OrdinalIgnoreCase) ||
            port.Equals("SHRFAX:", StringComparison.OrdinalIgnoreCase) ||
            port.Equals("NUL:", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Name and driver are joined so one substring test covers both; a driver such as "Office
        // Fax Driver" matches "Fax".
        var combined = $"{name} {driver}";
        return combined.Contains("OneNote", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("Print to PDF", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("XPS Document Writer", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("Fax", StringComparison.OrdinalIgnoreCase);
    }

    public IReadOnlyList<LocalDevice> ListScanners()
    {
        var list = new List<LocalDevice>();
        try
        {
            dynamic? manager = Activator.CreateInstance(Type.GetTypeFromProgID("WIA.DeviceManager")!);
            // Only devices whose WIA Type is 1 are kept, and the device ID is used as both id and
            // identity key.
            foreach (var info in manager!.DeviceInfos) { if ((int)info.Type == 1) { var id = (string)info.DeviceID; var name = (string)info.Properties["Name"].Value; var identity = WindowsDeviceIdentity.Resolve("wia", id, id, null); list.Add(new LocalDevice(id, name, "scanner", "wia", false, true, null, null, JsonSerializer.Serialize(new { readiness = "Scan Ready WIA", identity }))); } }
            // Not reached if enumeration throws, since the catch below swallows the error.
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(manager);
        }
        catch (Exception) { }
        if (cfg.EnableNaps2Scanning && File.Exists(cfg.Naps2ConsolePath)) list.AddRange(ListNaps2Profiles());
        return list;
    }

    private IReadOnlyList<LocalDevice> ListNaps2Profiles()
    {
        // The path passes through SecureFilePolicy.ValidateToolPath, and output is captured with
        // no shell or window.
        var psi = new ProcessStartInfo(SecureFilePolicy.ValidateToolPath(cfg.Naps2ConsolePath, "NAPS2")) { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
        psi.ArgumentList.Add("--listprofiles");
        // Output is read to the end first, so the 10-second wait starts only after standard output
        // closes.
        using var process = Process.Start(psi)!; var output = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(10000)) { try { process.Kill(true); } catch { } return Array.Empty<LocalDevice>(); }
        // Each trimmed non-empty line is one profile, e.g. "Office" becomes id "naps2:Office"; a
        // nonzero exit code yields an empty list.
        return process.ExitCode == 0 ? output.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).Select(profile => { var id = "naps2:" + profile; var identity = WindowsDeviceIdentity.Resolve("naps2", id, null, null); return new LocalDevice(id, profile, "scanner", "naps2", false, true, null, null, JsonSerializer.Serialize(new { readiness = "Scan Ready NAPS2", identity })); }).ToList() : new List<LocalDevice>();
    }
}
