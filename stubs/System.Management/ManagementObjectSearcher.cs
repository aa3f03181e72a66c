// Stand-in for System.Management (WMI), a Windows host service that Mono cannot give: only what
// the agent calls. A query "SELECT <properties> FROM <class>" is answered from a JSON file of
// instances, {"<class>": [{"<property>": value, ...}, ...]}, whose path WMI_INSTANCES_FILE gives;
// without that file there are no instances.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management;

public sealed class ManagementObjectSearcher : IDisposable
{
    private static readonly Regex Select = new(@"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
    private readonly string query;

    public ManagementObjectSearcher(string query) => this.query = query;

    public IReadOnlyList<ManagementObject> Get()
    {
        var match = Select.Match(query);
        if (!match.Success) throw new ManagementException("Invalid query: " + query);
        var properties = match.Groups[1].Value.Split(',').Select(name => name.Trim()).ToList();
        var path = Environment.GetEnvironmentVariable("WMI_INSTANCES_FILE");
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return Array.Empty<ManagementObject>();
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        if (!document.RootElement.TryGetProperty(match.Groups[2].Value, out var instances)) return Array.Empty<ManagementObject>();
        return instances.EnumerateArray()
            .Select(instance => new ManagementObject(properties.ToDictionary(
                name => name,
                name => instance.TryGetProperty(name, out var value) ? ToValue(value) : null,
                StringComparer.OrdinalIgnoreCase)))
            .ToList();
    }

    private static object? ToValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.TryGetInt64(out var whole) ? whole : value.GetDouble(),
        _ => null
    };

    public void Dispose() { }
}

public sealed class ManagementObject
{
    private readonly IReadOnlyDictionary<string, object?> properties;

    internal ManagementObject(IReadOnlyDictionary<string, object?> properties) => this.properties = properties;

    /// <summary>
    /// As in WMI, a property the query did not select is not found.
    /// </summary>
    public object? this[string propertyName] => properties.TryGetValue(propertyName, out var value)
        ? value
        : throw new ManagementException("Not found: " + propertyName);
}

public sealed class ManagementException : Exception
{
    public ManagementException(string message) : base(message) { }
}
