using System.Runtime.InteropServices;

namespace Belbetec.Installer.Platform;

public enum Platforms
{
    Windows,
    MacOs,
    Linux
}

/// <summary>Das System, auf dem der Installer läuft: Betriebssystem und Architektur so, wie die
/// installer.json sie nennt, unter Linux dazu die Familie der Distribution.</summary>
public sealed class PlatformInfo(string os, string arch, LinuxFamily linux = LinuxFamily.Unknown, string? linuxId = null)
{
    /// <summary>"windows", "macos" or "linux", as the manifests and TargetPaths compare it.</summary>
    public string Os { get; } = os;

    /// <summary>"x64" or "arm64", as packages name it.</summary>
    public string Arch { get; } = arch;

    public LinuxFamily Linux { get; } = linux;

    /// <summary>ID from /etc/os-release; null off Linux or when unreadable.</summary>
    public string? LinuxId { get; } = linuxId;

    public Platforms Platform => Os switch
    {
        "windows" => Platforms.Windows,
        "macos" => Platforms.MacOs,
        _ => Platforms.Linux,
    };

    public static PlatformInfo Current { get; } = Detect();

    /// <summary>Ein Paket für dieses System; universal zählt unter macOS.</summary>
    public bool Fits(string os, string arch) => os == Os && (arch == Arch || os == "macos" && arch == "universal");

    public override string ToString() => Platform switch
    {
        Platforms.Windows => $"Windows ({Arch})",
        Platforms.MacOs => $"macOS ({Arch})",
        _ => $"Linux ({LinuxId ?? "unbekannt"}, {Arch})",
    };

    private static PlatformInfo Detect()
    {
        // OSArchitecture, not the process's: an x64 build under emulation still installs the
        // packages of the machine.
        var arch = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
        if (OperatingSystem.IsWindows()) return new PlatformInfo("windows", arch);
        if (OperatingSystem.IsMacOS()) return new PlatformInfo("macos", arch);

        var release = File.Exists("/etc/os-release") ? File.ReadAllLines("/etc/os-release") : [];
        string? Value(string key) => release.Where(l => l.StartsWith(key + "=", StringComparison.Ordinal))
            .Select(l => l[(key.Length + 1)..].Trim().Trim('"', '\'')).FirstOrDefault();
        var id = Value("ID");
        // The ID comes first, then ID_LIKE in its order, e.g. linuxmint → "ubuntu debian".
        var family = new[] { id }.Concat((Value("ID_LIKE") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Select(name => name switch
            {
                "debian" or "ubuntu" => LinuxFamily.Debian,
                "fedora" or "rhel" or "centos" => LinuxFamily.Fedora,
                "arch" => LinuxFamily.Arch,
                _ => LinuxFamily.Unknown,
            })
            .FirstOrDefault(f => f != LinuxFamily.Unknown);
        return new PlatformInfo("linux", arch, family, id);
    }
}
