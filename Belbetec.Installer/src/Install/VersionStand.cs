namespace Belbetec.Installer.Install;

/// <summary>Where the installed version stands.</summary>
public enum VersionStand
{
	NotInstalled,
	/// <summary>
	/// An install exists but its version could not be determined.
	/// </summary>
	Unknown,
	Outdated,
	Current,
	Ahead
}
