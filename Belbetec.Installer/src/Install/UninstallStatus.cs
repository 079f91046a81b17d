namespace Belbetec.Installer.Install;

/// <summary>Outcome of an uninstall run.</summary>
public enum UninstallStatus
{
    /// <summary>
    /// The uninstall finished and the program was removed.
    /// </summary>
    Removed,
    /// <summary>
    /// Nothing was installed, so there was nothing to remove.
    /// </summary>
    NotInstalled,

    /// <summary>Uninstall needs elevation; the caller should relaunch with admin rights.</summary>
    NeedsElevatedRestart
}
