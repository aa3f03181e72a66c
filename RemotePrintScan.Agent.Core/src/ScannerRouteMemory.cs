using System.Collections.Concurrent;

namespace RemotePrintScan.Agent.Core;

/// <summary>
/// Remembers, for the running agent process only, which scanners should
/// temporarily skip the WIA route.
/// </summary>
public sealed class ScannerRouteMemory
{
    private readonly TimeProvider timeProvider;
    /// <summary>
    /// Keys are compared ignoring case, matching the case-insensitive route keys they come from.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> wiaSuppressedUntilByScanner;

    public ScannerRouteMemory(TimeProvider? timeProvider = null)
    {
        this.timeProvider = timeProvider ?? TimeProvider.System;
        wiaSuppressedUntilByScanner = new ConcurrentDictionary<string, DateTimeOffset>(
            StringComparer.OrdinalIgnoreCase);
    }

    public bool ShouldSkipWia(LocalDevice scanner)
    {
        var key = GetScannerKey(scanner);
        if (!wiaSuppressedUntilByScanner.TryGetValue(key, out var until)) return false;
        // An expired entry is removed on read, so suppression ends without a separate timer. Only
        // the expiry read here is removed, never a newer one set meanwhile by SuppressWia.
        if (until > timeProvider.GetUtcNow()) return true;
        ((ICollection<KeyValuePair<string, DateTimeOffset>>)wiaSuppressedUntilByScanner)
            .Remove(new KeyValuePair<string, DateTimeOffset>(key, until));
        return false;
    }

    /// <summary>
    /// Suppressing again replaces the earlier expiry, even with a shorter one.
    /// </summary>
    public void SuppressWia(LocalDevice scanner, TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(duration));
        wiaSuppressedUntilByScanner[GetScannerKey(scanner)] = timeProvider.GetUtcNow().Add(duration);
    }

    public void ClearWiaSuppression(LocalDevice scanner)
    {
        wiaSuppressedUntilByScanner.TryRemove(GetScannerKey(scanner), out _);
    }

    /// <summary>
    /// Keying on route-derived names keeps suppression tied to the physical scanner across
    /// rediscoveries that change its system name.
    /// </summary>
    private static string GetScannerKey(LocalDevice scanner)
    {
        var endpoints = ScannerCompatibility.Parse(scanner.CapabilitiesJson);
        // Devices without endpoints fall back to their system name.
        return endpoints.Count > 0
            ? ScannerCompatibility.StableSystemName(endpoints)
            : scanner.SystemName.Trim();
    }
}
