namespace Belbetec.Installer.Install;

/// <summary>Outcome of one install/update run.</summary>
public enum InstallStatus
{
    /// <summary>Freshly installed or updated.</summary>
    Installed,

    /// <summary>Verified only: the package was downloaded and checked; nothing was installed.</summary>
    Verified,

    /// <summary>The installed version is already the offered one or newer; nothing to do.</summary>
    AlreadyCurrent,

    /// <summary>The program is a copy this installer did not install; left untouched.</summary>
    OutsideInstaller,

    /// <summary>The user's own copy was updated through its own update command.</summary>
    UpdatedOwnCopy,

    /// <summary>An update was not applied.</summary>
    NotApplied,

    /// <summary>The program updates itself; left untouched.</summary>
    SelfUpdating,

    /// <summary>Machine-wide install needs elevation; the caller should relaunch with admin rights.</summary>
    NeedsElevatedRestart
}
