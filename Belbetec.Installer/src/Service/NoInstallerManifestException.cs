namespace Belbetec.Installer.Service;

/// <summary>
/// The release has no installer.json, so the installer cannot install it. Exits 3.
/// </summary>
public sealed class NoInstallerManifestException : InstallerException
{
    public NoInstallerManifestException(string project, string version)
        : base($"{project} {version} lässt sich nicht über den belbetec Installer installieren (keine installer.json)", 3)
    {
    }
}
