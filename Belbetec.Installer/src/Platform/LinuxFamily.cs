namespace Belbetec.Installer.Platform;

/// <summary>Linux distro family.</summary>
public enum LinuxFamily
{
    /// <summary>
    /// The distribution could not be matched to a known family.
    /// </summary>
    Unknown,
    Debian,
    Fedora,
    Arch
}
