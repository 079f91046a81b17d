namespace Belbetec.Installer.Service;

/// <summary>
/// The base constructor receives 3 as its second argument.
/// </summary>
public sealed class NoInstallerManifestException : InstallerException
{
    public NoInstallerManifestException(string project, string version)
        : base($"{project} {version} lässt sich nicht über den belbetec Installer installieren (keine installer.json)", 3)
    {
    }
}
