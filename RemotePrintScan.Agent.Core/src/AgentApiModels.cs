/*
 * Positional records hold a leased job's type and raw JSON parts, and a heartbeat's enabled flag
 * with its update directive.
 */
using System.Text.Json;

namespace RemotePrintScan.Agent.Core;

/// <summary>
/// Only File is nullable; the job, file and device parts stay as unparsed JsonElement values.
/// </summary>
public record LeasedJob(
    string JobType,
    JsonElement Job,
    JsonElement? File,
    JsonElement Device);

public sealed record AgentUpdateDirective(
    string Status,
    string InstalledVersion,
    string LatestVersion,
    bool Mandatory,
    bool RequestInstall,
    string ManifestUrl);

public sealed record HeartbeatResult(
    bool Enabled,
    AgentUpdateDirective Update);
