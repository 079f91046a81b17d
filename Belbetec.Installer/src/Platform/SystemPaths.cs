namespace Belbetec.Installer.Platform;

public static class SystemPaths
{
    /// <summary>A tool that ships with Windows, by its full path in System32 rather than through
    /// PATH, so that a file of the same name elsewhere is never started.</summary>
    public static string SystemTool(string name) => Path.Combine(Environment.SystemDirectory, name);
}
