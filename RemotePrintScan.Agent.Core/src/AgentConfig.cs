using System.Text.Json;

namespace RemotePrintScan.Agent.Core;

/// <summary>
/// The agent's settings, read from a JSON file in the web (camelCase) form.
/// </summary>
public sealed class AgentConfig
{
    public bool EnableNaps2Scanning { get; set; } = true;
    public string Naps2ConsolePath { get; set; } = @"C:\Program Files\NAPS2\NAPS2.Console.exe";
    public string PanelUrl { get; set; } = "";
    /// <summary>
    /// Empty until the computer is connected to the panel.
    /// </summary>
    public string AgentToken { get; set; } = "";

    /// <summary>
    /// A missing file gives the defaults.
    /// </summary>
    public static AgentConfig Load(string path)
    {
        if (!File.Exists(path)) return new AgentConfig();
        return JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? new AgentConfig();
    }
}
