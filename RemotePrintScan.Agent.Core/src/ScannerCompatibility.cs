/*
 * Builds, reads and compares the capabilities JSON that lists the driver endpoints (WIA, TWAIN
 * with a DSM variant, eSCL) through which one scanner can be reached. Serialize removes duplicate
 * endpoints, orders them by priority and writes a provider-chain label, and Parse reads the list
 * back. Merge folds discovered TWAIN/eSCL endpoints into one matching WIA device, or else adds a
 * new scanner device whose name StableSystemName derives from a hash of normalized endpoint keys.
 * FindCompatible and ResolveRequestedEndpoint map a saved device or a configured route back onto
 * what is currently available.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RemotePrintScan.Agent.Core;

public static partial class ScannerCompatibility
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and the same options are
    /// used for writing and reading, so Parse and Identity accept what Serialize writes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static string Serialize(
        IEnumerable<ScannerEndpoint> endpoints,
        DeviceIdentity? identity = null)
    {
        // DistinctBy keeps the first endpoint for each exact key, and OrderBy is stable, so
        // endpoints with equal priority keep their input order.
        var orderedEndpoints = endpoints
            .DistinctBy(EndpointKey)
            .OrderBy(EndpointPriority)
            .ToList();
        // Produces a chain such as "WIA x64 -> TWAIN x64 -> eSCL/WSD". Two eSCL endpoints share
        // one label, which appears only once.
        var displayProviders = orderedEndpoints
            .Select(EndpointLabel)
            .Distinct(StringComparer.OrdinalIgnoreCase);

        return JsonSerializer.Serialize(
            new ScannerCapabilities(
                string.Join(" -> ", displayProviders),
                orderedEndpoints,
                identity),
            JsonOptions);
    }

    public static IReadOnlyList<ScannerEndpoint> Parse(string capabilitiesJson)
    {
        try
        {
            // A JSON literal null or an absent endpoints list yields an empty list, just as
            // malformed JSON does.
            return JsonSerializer
                .Deserialize<ScannerCapabilities>(capabilitiesJson, JsonOptions)
                ?.Endpoints ?? Array.Empty<ScannerEndpoint>();
        }
        catch (JsonException)
        {
            return Array.Empty<ScannerEndpoint>();
        }
    }

    public static RequestedScannerEndpoint ResolveRequestedEndpoint(
        string settingsJson,
        IEnumerable<ScannerEndpoint> availableEndpoints)
    {
        try
        {
            using var settings = JsonDocument.Parse(settingsJson);
            // The flag returned is "a route was configured". A missing or non-object scanRoute
            // means none, so the caller can pick freely.
            if (!settings.RootElement.TryGetProperty("scanRoute", out var route) ||
                route.ValueKind != JsonValueKind.Object)
            {
                return new RequestedScannerEndpoint(false, null);
            }

            var provider = route.TryGetProperty("provider", out var providerValue)
                ? providerValue.GetString()
                : null;
            var id = route.TryGetProperty("id", out var idValue)
                ? idValue.GetString()
                : null;
            var driver = route.TryGetProperty("driver", out var driverValue)
                ? driverValue.GetString()
                : null;
            var dsm = route.TryGetProperty("twainDsm", out var dsmValue)
                ? dsmValue.GetString()
                : null;

            // A route that exists but lacks provider or id counts as configured yet unmatched, so
            // the caller cannot fall back to another endpoint.
            if (string.IsNullOrWhiteSpace(provider) || string.IsNullOrWhiteSpace(id))
                return new RequestedScannerEndpoint(true, null);

            // A configured route is a strict driver contract, not a hint.
            // If no endpoint matches it exactly, fail instead of quietly
            // scanning through a different driver.
            var endpoint = availableEndpoints.FirstOrDefault(value =>
                value.Provider.Equals(provider, StringComparison.OrdinalIgnoreCase) &&
                value.Id.Equals(id, StringComparison.OrdinalIgnoreCase) &&
                (string.IsNullOrWhiteSpace(driver) ||
                    value.Driver.Equals(driver, StringComparison.OrdinalIgnoreCase)) &&
                string.Equals(value.TwainDsm ?? "", dsm ?? "", StringComparison.OrdinalIgnoreCase));
            // Null and empty DSM compare equal. A route without twainDsm therefore matches only
            // endpoints without a DSM and never a TWAIN NewX64 endpoint, while a blank driver
            // matches any driver.
            return new RequestedScannerEndpoint(true, endpoint);
        }
        catch (JsonException)
        {
            // Unparseable settings are treated as having no route, not as a failed route.
            return new RequestedScannerEndpoint(false, null);
        }
    }

    public static string DescribeEndpoint(ScannerEndpoint endpoint)
    {
        return EndpointLabel(endpoint) + " — " + endpoint.Name;
    }

    public static string StableSystemName(IEnumerable<ScannerEndpoint> endpoints)
    {
        // Sorting and de-duplicating the keys makes the name independent of endpoint order and
        // repeats.
        var materialEndpointKeys = endpoints
            .Select(StableEndpointKey)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The prefix is the provider of the highest-priority endpoint, for example "wia" when a
        // WIA endpoint is present, and "scanner" only when the list is empty.
        var displayProvider = endpoints
            .OrderBy(EndpointPriority)
            .Select(endpoint => endpoint.Provider)
            .FirstOrDefault() ?? "scanner";
        var rawIdentity = string.Join('\n', materialEndpointKeys);
        var identity = Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(rawIdentity)))
            .ToLowerInvariant();
        // Keeps the first 24 hex characters (96 bits) of the SHA-256, giving names like "twain:"
        // followed by 24 hex digits.
        return displayProvider + ":" + identity[..24];
    }

    public static string NormalizeName(string name)
    {
        // Example: "HP LaserJet USB Scanner" becomes "hp laserjet     " here and "hp laserjet"
        // after collapsing and trimming. The \b boundaries keep words such as "scanjet" intact.
        var value = GenericScannerWords().Replace(name.ToLowerInvariant(), " ");
        value = NonAlphaNumeric().Replace(value, " ");
        return MultipleSpaces().Replace(value, " ").Trim();
    }

    public static IReadOnlyList<LocalDevice> Merge(
        IReadOnlyList<LocalDevice> wiaDevices,
        IReadOnlyList<ScannerEndpoint> discoveredEndpoints)
    {
        // Works on a copy. Matching WIA devices are replaced in place, and new devices are
        // appended after the WIA list.
        var merged = wiaDevices.ToList();
        // A name that normalizes to nothing, such as "USB Scanner", yields an empty key, and those
        // endpoints produce no device.
        foreach (var group in discoveredEndpoints
                     .GroupBy(endpoint => NormalizeName(endpoint.Name))
                     .Where(group => group.Key.Length > 0)
                     .ToList())
        {
            var sourceEndpoints = group
                .OrderBy(EndpointPriority)
                .ToList();
            var wiaMatches = merged
                .Select((device, index) => (device, index))
                .Where(value =>
                    value.device.Provider == "wia" &&
                    NormalizeName(value.device.Name) == group.Key)
                .ToList();
            // Folding happens only when exactly one WIA device shares the normalized name and the
            // group holds only TWAIN or eSCL endpoints. Two similarly named WIA devices, or a
            // group with any other provider, lead to a separate device instead.
            if (wiaMatches.Count == 1 &&
                sourceEndpoints.All(endpoint =>
                    endpoint.Provider is "twain" or "escl"))
            {
                var wia = wiaMatches[0];
                // The WIA device becomes an endpoint of its own, with its system name as the id.
                // Priority 0 puts it first in the serialized list.
                var wiaEndpoint = new ScannerEndpoint(
                    "wia",
                    "wia",
                    wia.device.SystemName,
                    wia.device.Name,
                    null);
                // Each WIA device can match at most one group, since group keys are distinct
                // normalized names. The device's previous identity is carried over.
                merged[wia.index] = wia.device with
                {
                    SupportsColor = true,
                    CapabilitiesJson = Serialize(
                        new[] { wiaEndpoint }.Concat(sourceEndpoints),
                        Identity(wia.device.CapabilitiesJson))
                };
                continue;
            }

            // Groups are never empty, so index 0 exists and is the highest-priority endpoint.
            var primary = sourceEndpoints[0];
            var systemName = StableSystemName(sourceEndpoints);
            merged.Add(new LocalDevice(
                systemName,
                primary.Name,
                "scanner",
                primary.Provider,
                false,
                true,
                true,
                null,
                Serialize(
                    sourceEndpoints,
                    WindowsDeviceIdentity.Resolve(primary.Provider, systemName, primary.Id, null))));
        }
        return merged;
    }

    public static LocalDevice? FindCompatible(
        IReadOnlyList<LocalDevice> devices,
        LocalDevice requested)
    {
        var exact = devices.FirstOrDefault(device =>
            device.SystemName.Equals(requested.SystemName, StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return exact;

        // Without an exact name, devices are matched by shared stable endpoint keys. Malformed or
        // empty capabilities give no keys and therefore no match.
        var requestedKeys = Parse(requested.CapabilitiesJson)
            .Select(StableEndpointKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (requestedKeys.Count == 0) return null;

        // Example: requested keys {A,B,C}, where device one has A and B (overlap 2) and device two
        // has C (overlap 1), so device one wins.
        var candidates = devices
            .Where(device => device.Type.Equals("scanner", StringComparison.OrdinalIgnoreCase))
            .Select(device => new
            {
                Device = device,
                Overlap = Parse(device.CapabilitiesJson)
                    .Select(StableEndpointKey)
                    .Count(requestedKeys.Contains)
            })
            .Where(candidate => candidate.Overlap > 0)
            .OrderByDescending(candidate => candidate.Overlap)
            .ToList();
        // Unrelated endpoints can overlap just enough to look plausible.
        // If two candidates share the same coverage, do not choose one by
        // enumeration order; require a clear winner.
        return candidates.Count == 0 ||
            (candidates.Count > 1 && candidates[0].Overlap == candidates[1].Overlap)
            ? null
            : candidates[0].Device;
    }

    private static readonly Regex GenericScannerWordsPattern = new(
        @"\b(wia|twain|scanner|scan|series|device|usb|network)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static Regex GenericScannerWords() => GenericScannerWordsPattern;

    /// <summary>
    /// Keeps letters and digits of any script and turns every other run of characters into one
    /// space.
    /// </summary>
    private static readonly Regex NonAlphaNumericPattern = new(@"[^\p{L}\p{N}]+", RegexOptions.CultureInvariant);
    private static Regex NonAlphaNumeric() => NonAlphaNumericPattern;

    private static readonly Regex MultipleSpacesPattern = new(@"\s+", RegexOptions.CultureInvariant);
    private static Regex MultipleSpaces() => MultipleSpacesPattern;

    private static DeviceIdentity? Identity(string capabilitiesJson)
    {
        try
        {
            // Falls back to a bare object that holds only an identity. If neither shape yields
            // one, or the JSON is malformed, Merge serializes without an identity.
            return JsonSerializer
                .Deserialize<ScannerCapabilities>(capabilitiesJson, JsonOptions)
                ?.Identity ??
                JsonSerializer
                    .Deserialize<IdentityEnvelope>(capabilitiesJson, JsonOptions)
                    ?.Identity;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string EndpointKey(ScannerEndpoint endpoint)
    {
        // An exact, case-sensitive key that includes the DSM, so the same TWAIN source through two
        // DSMs stays as two endpoints.
        return $"{endpoint.Provider}|{endpoint.Driver}|{endpoint.TwainDsm}|{endpoint.Id}";
    }

    private static string StableEndpointKey(ScannerEndpoint endpoint)
    {
        // Omits TwainDsm and uses the normalized name, so the same TWAIN source reached through
        // different DSMs gets one key and counts once.
        return string.Join('|',
            endpoint.Provider.Trim().ToLowerInvariant(),
            endpoint.Driver.Trim().ToLowerInvariant(),
            endpoint.Id.Trim().ToLowerInvariant(),
            NormalizeName(endpoint.Name));
    }

    private static int EndpointPriority(ScannerEndpoint endpoint)
    {
        if (endpoint is null) return 100;
        // Lower values sort first. Provider matching is case-sensitive, so "WIA" falls to 100.
        return endpoint.Provider switch
        {
            "twain" when endpoint.TwainDsm == "NewX64" => 10,
            "twain" when endpoint.TwainDsm == "Old" => 20,
            "twain" when endpoint.TwainDsm == "New" => 30,
            "wia" => 0,
            "escl" => 40,
            _ => 100
        };
    }

    private static string EndpointLabel(ScannerEndpoint endpoint)
    {
        // Uses the same case-sensitive cases as EndpointPriority, and unknown providers are shown
        // unchanged.
        return endpoint.Provider switch
        {
            "twain" when endpoint.TwainDsm == "NewX64" => "TWAIN x64",
            "twain" when endpoint.TwainDsm == "New" => "TWAIN x86",
            "twain" when endpoint.TwainDsm == "Old" => "TWAIN x86 (legacy DSM)",
            "wia" => "WIA x64",
            "escl" => "eSCL/WSD",
            _ => endpoint.Provider
        };
    }

    /// <summary>
    /// Used only by the fallback in Identity.
    /// </summary>
    private sealed record IdentityEnvelope(DeviceIdentity? Identity);
}
