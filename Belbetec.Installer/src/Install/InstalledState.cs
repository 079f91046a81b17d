namespace Belbetec.Installer.Install;

/// <summary>Was dieser Rechner von einem Paket bereits installiert hat.</summary>
public sealed record InstalledState(bool Installed, string? Version, string? Location = null, bool OutsideInstaller = false)
{
    /// <summary>
    /// None means not installed, with no version and no location.
    /// </summary>
    public static InstalledState None { get; } = new(false, null);
}
