namespace Belbetec.Installer.Install;

/// <summary>Outcome of one install/update run.</summary>
public enum InstallStatus
{
    /// <summary>Freshly installed or updated.</summary>
    Installed,

    /// <summary>The installed launcher was verified.</summary>
    Verified,

    /// <summary>The installed launcher already claims this version; nothing to do.</summary>
    AlreadyCurrent,

    /// <summary>The installed launcher was not built by this installer; left untouched.</summary>
    OutsideInstaller,

    /// <summary>The installer updated its own copy.</summary>
    UpdatedOwnCopy,

    /// <summary>An update was not applied.</summary>
    NotApplied,

    /// <summary>The installer is updating itself.</summary>
    SelfUpdating,

    /// <summary>Machine-wide install needs elevation; the caller should relaunch with admin rights.</summary>
    NeedsElevatedRestart
}
