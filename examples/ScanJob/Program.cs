// Plays the agent service's part for one leased scan job, with the core library's own classes:
// ScanJob <job.json> <output .pdf|.jpg|.png> [<endpoints.json>] [<agentsettings.json>]
using System.Text.Json;
using RemotePrintScan.Agent.Core;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: ScanJob <job.json> <output .pdf|.jpg|.png> [<endpoints.json>] [<agentsettings.json>]");
    return 2;
}
// Web defaults read the camelCase JSON of the agent's records; the job's device is read with the
// same options into the requested LocalDevice.
var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var leased = JsonSerializer.Deserialize<LeasedJob>(File.ReadAllText(args[0]), web)!;
var requested = leased.Device.Deserialize<LocalDevice>(web)!;
// TWAIN and eSCL routes that the agent found by other means.
var endpoints = args.Length > 2
    ? JsonSerializer.Deserialize<List<ScannerEndpoint>>(File.ReadAllText(args[2]), web)!
    : new List<ScannerEndpoint>();
// Without a fourth argument the path is empty, File.Exists rejects it and the defaults are used.
var config = AgentConfig.Load(args.Length > 3 ? args[3] : "");

var scanners = new WindowsDeviceDiscovery(config).ListScanners();
// Discovered scanners are merged with the extra routes, so one device may carry WIA, TWAIN and
// eSCL routes together.
var devices = ScannerCompatibility.Merge(scanners, endpoints);
Console.WriteLine($"Обнаружено сканеров: {scanners.Count}, после объединения с маршрутами TWAIN/eSCL: {devices.Count}");
foreach (var found in devices)
    Console.WriteLine($"  {found.Name} [{found.SystemName}]: {JsonSerializer.Deserialize<ScannerCapabilities>(found.CapabilitiesJson, web)?.Providers ?? found.Provider}");

// The job's device is matched against the merged list instead of being used as is, since its
// system name need not equal the one found now.
var device = ScannerCompatibility.FindCompatible(devices, requested);
if (device is null)
{
    Console.WriteLine($"Ошибка: устройство задания «{requested.Name}» [{requested.SystemName}] не найдено среди обнаруженных");
    return 1;
}
Console.WriteLine($"Устройство задания: {device.Name} [{device.SystemName}]");

var routes = ScannerCompatibility.Parse(device.CapabilitiesJson);
// A job whose settingsJson is null is read as "{}", which has no scanRoute.
var request = ScannerCompatibility.ResolveRequestedEndpoint(leased.Job.GetProperty("settingsJson").GetString() ?? "{}", routes);
// A route named by the job but absent from the device fails the run instead of falling back to
// another route.
if (request.Requested && request.Endpoint is null)
{
    Console.WriteLine("Ошибка: маршрут, заданный в задании, не совпадает ни с одним маршрутом устройства");
    return 1;
}
// Without a requested route any route may be taken: the first is the highest-priority one.
var route = request.Endpoint ?? routes.FirstOrDefault();
if (route is null)
{
    Console.WriteLine("Ошибка: у устройства нет маршрутов сканирования");
    return 1;
}
Console.WriteLine("Маршрут: " + ScannerCompatibility.DescribeEndpoint(route) + (request.Requested ? " (задан в задании)" : ""));
// Exit code 0 here means a route was chosen, not that a scan ran.
if (route.Provider != "wia")
{
    Console.WriteLine("Сканирование по этому маршруту выполняет служба агента, а не эта библиотека");
    return 0;
}

var routeMemory = new ScannerRouteMemory();
if (routeMemory.ShouldSkipWia(device))
{
    Console.WriteLine("WIA для этого сканера временно пропускается");
    return 1;
}
try
{
    // WIA knows the scanner by its WIA device id, the route's id.
    var path = await new WiaScanProvider().ScanAsync(leased.Job, device with { SystemName = route.Id }, args[1], CancellationToken.None);
    Console.WriteLine("Скан сохранён: " + path);
    return 0;
}
catch (AgentException ex)
{
    Console.WriteLine($"Ошибка сканирования {ex.Code}: {ex.Message}");
    if (ex.Code == "WIA_UNAVAILABLE")
    {
        // Only WIA_UNAVAILABLE suppresses WIA for this scanner, for ten minutes; the check printed
        // next then reports true.
        routeMemory.SuppressWia(device, TimeSpan.FromMinutes(10));
        Console.WriteLine("WIA для этого сканера пропускается: " + routeMemory.ShouldSkipWia(device));
    }
    return 1;
}
catch (Exception ex)
{
    // Any other exception is reported by type name and message and still exits with 1.
    Console.WriteLine($"Ошибка сканирования: {ex.GetType().Name}: {ex.Message}");
    return 1;
}
