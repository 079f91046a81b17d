namespace Belbetec.Installer;

/// <summary>
/// A known, expected stop: the action did not run, and the CLI shows the message without a stack
/// trace. Each type names what a caller can act on.
/// </summary>
public class InstallerException(string message, int exitCode = 1, Exception? inner = null) : Exception(message, inner)
{
    /// <summary>The process exit code this stop maps to.</summary>
    public int ExitCode { get; } = exitCode;
}

/// <summary>The release needs a newer installer than this one. Exits 3.</summary>
public sealed class NewerInstallerRequiredException(string message) : InstallerException(message, 3);

/// <summary>A program could not be started as the signed-in user; the caller falls back to the elevated start. Exits 1.</summary>
public sealed class UserStartException(string message) : InstallerException(message, 1);

/// <summary>The program is running and the caller did not allow stopping it. Exits 1.</summary>
public sealed class ProgramRunningException(string message) : InstallerException(message);

/// <summary>A published release that would not verify. Exits 4.</summary>
public sealed class VerificationException(string message, Exception? inner = null) : InstallerException(message, 4, inner);
