namespace Belbetec.Installer;

/// <summary>
/// Severity of a log message, from least to most severe.
/// </summary>
public enum LogLevel
{
	/// <summary>
	/// Extra low-level information
	/// </summary>
	Detail,

	/// <summary>
	/// Represents milestones during install process
	/// </summary>
	Info,
	/// <summary>
	/// A problem that did not stop the run.
	/// </summary>
	Warning,
	Error
}
