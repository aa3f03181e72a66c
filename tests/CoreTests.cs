/*
 * Checks the core library's rules through their public results. Scanner routes are serialized,
 * named, merged, matched to a job's device and picked from a job's requested route. WIA
 * suppression is remembered per physical scanner over a clock the test moves. Tool paths, WIA
 * error classes and the web JSON form of the agent records are checked as well. The scanner tests
 * share three routes to one Canon scanner.
 */
using System.Text.Json;
using RemotePrintScan.Agent.Core;
using Xunit;

public class ScannerCompatibilityTests
{
    private static readonly ScannerEndpoint Wia = new("wia", "wia", "{6BDD1FC6}\\0001", "Canon LiDE 300", null);
    private static readonly ScannerEndpoint Twain = new("twain", "twain", "CANON LiDE 300", "Canon LiDE 300", "NewX64");
    private static readonly ScannerEndpoint Escl = new("escl", "escl", "uuid:4509a320", "Canon LiDE 300 Series", null);

    private static ScannerCapabilities Capabilities(string json) =>
        JsonSerializer.Deserialize<ScannerCapabilities>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    private static LocalDevice Scanner(string systemName, string name, string provider, params ScannerEndpoint[] routes) =>
        new(systemName, name, "scanner", provider, false, true, null, null, ScannerCompatibility.Serialize(routes));

    [Fact]
    public void Capabilities_keep_one_copy_of_each_route_in_priority_order()
    {
        // The routes are given out of order and with a duplicate TWAIN route. The expected result
        // is WIA, TWAIN, eSCL with the duplicate dropped, and the label joins their descriptions
        // in that order. Unreadable JSON gives no routes instead of throwing.
        var json = ScannerCompatibility.Serialize(new[] { Escl, Twain, Twain, Wia }, new DeviceIdentity("wia", "hardware", "USB\\VID_04A9"));

        Assert.Equal(new[] { Wia, Twain, Escl }, ScannerCompatibility.Parse(json));
        Assert.Equal("WIA x64 -> TWAIN x64 -> eSCL/WSD", Capabilities(json).Providers);
        Assert.Equal("TWAIN x64 — Canon LiDE 300", ScannerCompatibility.DescribeEndpoint(Twain));
        Assert.Equal("canon lide 300", ScannerCompatibility.NormalizeName("Canon LiDE-300 Series"));
        Assert.Empty(ScannerCompatibility.Parse("{not json"));
    }

    [Fact]
    public void Stable_name_depends_on_the_routes_not_their_order()
    {
        // Reordering or repeating routes must not change the name, while a different set of routes
        // must.
        var name = ScannerCompatibility.StableSystemName(new[] { Escl, Twain });

        Assert.Equal(name, ScannerCompatibility.StableSystemName(new[] { Twain, Escl, Twain }));
        Assert.Matches("^twain:[0-9a-f]{24}$", name);
        Assert.NotEqual(name, ScannerCompatibility.StableSystemName(new[] { Twain }));
    }

    [Fact]
    public void Requested_route_must_match_provider_id_and_dsm()
    {
        // The provider and id differ from the Twain route only in letter case and the DSM is the
        // same, so the TWAIN route is expected.
        var settings = "{\"scanRoute\":{\"provider\":\"TWAIN\",\"id\":\"canon lide 300\",\"twainDsm\":\"NewX64\"}}";

        Assert.Equal(new RequestedScannerEndpoint(true, Twain), ScannerCompatibility.ResolveRequestedEndpoint(settings, new[] { Wia, Twain }));
    }

    [Theory]
    [InlineData("{\"dpi\":300}", false)]
    [InlineData("{\"scanRoute\":", false)]
    [InlineData("{\"scanRoute\":{\"provider\":\"twain\"}}", true)]
    [InlineData("{\"scanRoute\":{\"provider\":\"twain\",\"id\":\"CANON LiDE 300\",\"twainDsm\":\"Old\"}}", true)]
    public void Requested_route_that_is_missing_incomplete_or_unmatched_gives_no_endpoint(string settings, bool requested)
    {
        Assert.Equal(new RequestedScannerEndpoint(requested, null), ScannerCompatibility.ResolveRequestedEndpoint(settings, new[] { Wia, Twain }));
    }

    [Fact]
    public void Merge_enriches_the_one_wia_device_of_the_same_name()
    {
        var identity = WindowsDeviceIdentity.Resolve("wia", "{6BDD1FC6}\\0001", "USB\\VID_04A9&PID_1913", null);
        // The WIA device's capabilities hold only readiness and identity, no routes. After
        // merging, its WIA route is expected to use its own system name and name and to lead the
        // TWAIN and eSCL routes. Those routes are named "Canon LiDE 300" and "Canon LiDE 300
        // Series", and both match the device.
        var wia = new LocalDevice(Wia.Id, "Canon LiDE 300", "scanner", "wia", false, true, null, null,
            JsonSerializer.Serialize(new { readiness = "Scan Ready WIA", identity }));

        var merged = Assert.Single(ScannerCompatibility.Merge(new[] { wia }, new[] { Escl, Twain }));

        Assert.Equal(Wia.Id, merged.SystemName);
        // SupportsColor was null on the WIA device, so the merge is expected to set it.
        Assert.True(merged.SupportsColor);
        Assert.Equal(new[] { Wia, Twain, Escl }, ScannerCompatibility.Parse(merged.CapabilitiesJson));
        Assert.Equal(identity, Capabilities(merged.CapabilitiesJson).Identity);
    }

    [Fact]
    public void Merge_adds_a_new_device_when_the_wia_match_is_not_unique_or_a_route_is_not_twain_or_escl()
    {
        var wia = Scanner(Wia.Id, "Canon LiDE 300", "wia");
        var naps2 = new ScannerEndpoint("naps2", "naps2", "profile", "Canon LiDE 300", null);

        // Two WIA devices share the name, so the TWAIN route has no single match and becomes a
        // third device named by StableSystemName.
        var twoMatches = ScannerCompatibility.Merge(new[] { wia, wia with { SystemName = "other" } }, new[] { Twain });
        var foreignRoute = ScannerCompatibility.Merge(new[] { wia }, new[] { Twain, naps2 });

        Assert.Equal(ScannerCompatibility.StableSystemName(new[] { Twain }), twoMatches[2].SystemName);
        // With a naps2 route present, the TWAIN route still ends up as one new device, which gives
        // two devices in all.
        Assert.Equal(2, foreignRoute.Count);
        Assert.Equal("twain", foreignRoute[1].Provider);
    }

    [Fact]
    public void Find_compatible_takes_the_exact_name_then_a_clear_overlap_winner_and_refuses_a_tie()
    {
        var both = Scanner("a", "Canon", "wia", Wia, Twain);
        var twainOnly = Scanner("b", "Canon", "twain", Twain);
        var esclOnly = Scanner("c", "Canon", "escl", Escl);
        var requested = Scanner("gone", "Canon", "wia", Wia, Twain);

        // System name "B" is expected to match "b" despite the case.
        Assert.Same(twainOnly, ScannerCompatibility.FindCompatible(new[] { both, twainOnly }, requested with { SystemName = "B" }));
        // No device has the system name "gone", so route overlap decides: both shares WIA and
        // TWAIN, twainOnly shares TWAIN and esclOnly shares nothing.
        Assert.Same(both, ScannerCompatibility.FindCompatible(new[] { twainOnly, both, esclOnly }, requested));
        // Two candidates that each share only TWAIN tie, so no device is expected.
        Assert.Null(ScannerCompatibility.FindCompatible(new[] { twainOnly, twainOnly with { SystemName = "d" } }, requested));
    }
}

public class ScannerRouteMemoryTests
{
    private sealed class ManualTime : TimeProvider
    {
        /// <summary>
        /// GetUtcNow returns this field, so the test moves time by assigning it.
        /// </summary>
        public DateTimeOffset Now = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public void Wia_suppression_follows_the_physical_scanner_until_it_expires_or_is_cleared()
    {
        var time = new ManualTime();
        var memory = new ScannerRouteMemory(time);
        var routes = ScannerCompatibility.Serialize(new[] { new ScannerEndpoint("twain", "twain", "X", "Canon", "NewX64") });
        var scanner = new LocalDevice("first", "Canon", "scanner", "twain", false, true, null, null, routes);

        memory.SuppressWia(scanner, TimeSpan.FromMinutes(5));
        // The same scanner under a new SystemName is still skipped.
        Assert.True(memory.ShouldSkipWia(scanner with { SystemName = "rediscovered" }));
        time.Now = time.Now.AddMinutes(5);
        // Exactly five minutes later the suppression has ended.
        Assert.False(memory.ShouldSkipWia(scanner));

        memory.SuppressWia(scanner, TimeSpan.FromMinutes(5));
        memory.ClearWiaSuppression(scanner);
        Assert.False(memory.ShouldSkipWia(scanner));
    }
}

public class AgentRulesTests
{
    [Fact]
    public void Tool_path_must_be_an_absolute_path_to_an_existing_file()
    {
        var tool = Path.GetTempFileName();

        // A temp file's path is already absolute and full, so it comes back unchanged.
        Assert.Equal(tool, SecureFilePolicy.ValidateToolPath(tool, "NAPS2"));
        // The file name alone is relative and must be refused, with the tool name in the message.
        Assert.Contains("NAPS2", Assert.Throws<AgentException>(() => SecureFilePolicy.ValidateToolPath(Path.GetFileName(tool), "NAPS2")).Message);
        Assert.Throws<AgentException>(() => SecureFilePolicy.ValidateToolPath(tool + ".missing", "NAPS2"));
    }

    [Fact]
    public void Only_wia_errors_of_an_unreachable_scanner_are_recoverable()
    {
        Assert.True(WiaErrorClassifier.IsRecoverable(unchecked((int)0x80210006)));
        Assert.False(WiaErrorClassifier.IsRecoverable(unchecked((int)0x80210003)));
    }

    [Fact]
    public void Agent_api_records_read_the_web_form()
    {
        var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        var heartbeat = JsonSerializer.Deserialize<HeartbeatResult>(
            "{\"enabled\":true,\"update\":{\"status\":\"available\",\"installedVersion\":\"1.0\",\"latestVersion\":\"1.1\",\"mandatory\":false,\"requestInstall\":true,\"manifestUrl\":\"/m\"}}", web)!;
        var job = JsonSerializer.Deserialize<LeasedJob>("{\"jobType\":\"scan\",\"job\":{\"settingsJson\":\"{}\"},\"file\":null,\"device\":{}}", web)!;

        // Web options map camelCase keys to the records' parameters, and a JSON null file stays
        // null.
        Assert.Equal(new AgentUpdateDirective("available", "1.0", "1.1", false, true, "/m"), heartbeat.Update);
        Assert.Equal("scan", job.JobType);
        Assert.Null(job.File);
    }
}
