namespace RemotePrintScan.Agent.Core;

public static class SecureFilePolicy
{
    /// <summary>
    /// Only an absolute path to an existing file may be started, so a relative path cannot pick up
    /// a program from the current directory.
    /// </summary>
    public static string ValidateToolPath(string path, string toolName)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) || !File.Exists(path))
            throw new AgentException("TOOL_NOT_ALLOWED", $"{toolName}: путь должен быть абсолютным путём к существующему файлу ({path})");
        return Path.GetFullPath(path);
    }
}
