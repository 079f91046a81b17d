using System.ComponentModel;
using System.Diagnostics;

namespace Belbetec.Installer.Platform;

/// <summary>Adminrechte: UAC unter Windows, pkexec unter Linux, osascript unter macOS.
/// Eine abgelehnte Abfrage endet mit dem Exit-Code 1223 (ERROR_CANCELLED).</summary>
public sealed class Elevation(bool silent)
{
    private const int Refused = 1223;
    private static readonly TimeSpan ScriptLimit = TimeSpan.FromMinutes(30);

    /// <summary>No questions (the CLI's --still): installers run without their dialogs (/qn).</summary>
    public bool Silent { get; } = silent;

    /// <summary>Root, or an elevated administrator on Windows.</summary>
    public static bool IsPrivileged => Environment.IsPrivilegedProcess;

    /// <summary>The last lines of a program's output, for messages.</summary>
    public static string Tail(string text, int lines = 15) =>
        string.Join('\n', text.TrimEnd().Split('\n').Select(l => l.TrimEnd('\r')).TakeLast(lines));

    /// <summary>Starts a Windows installer and returns its exit code. A system-scope run from an
    /// unelevated process goes through the UAC prompt. hideWindow is true for msiexec, whose
    /// own dialogs (/qb!) are all it should show; a setup .exe shows its window.</summary>
    public async Task<int> RunWindowsAsync(string file, IReadOnlyList<string> args, bool systemScope,
        CancellationToken ct, bool hideWindow)
    {
        if (!OperatingSystem.IsWindows())
            throw new InstallerException($"{Path.GetFileName(file)} läuft nur unter Windows.");
        var uac = systemScope && !IsPrivileged;
        var info = new ProcessStartInfo(file, ProcessRunner.JoinWindowsArguments(args))
        {
            UseShellExecute = uac,
            Verb = uac ? "runas" : "",
            CreateNoWindow = hideWindow,
            WindowStyle = hideWindow ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
        };
        Process? process;
        try { process = Process.Start(info); }
        catch (Win32Exception e) when (e.NativeErrorCode == Refused)
        {
            throw new InstallerException("Die Abfrage nach Adminrechten wurde abgelehnt.", Refused);
        }
        catch (Win32Exception e)
        {
            throw new InstallerException($"{Path.GetFileName(file)} lässt sich nicht starten: {e.Message}");
        }
        using (process ?? throw new InstallerException($"{Path.GetFileName(file)} lässt sich nicht starten."))
        {
            await process.WaitForExitAsync(ct);
            return process.ExitCode;
        }
    }

    /// <summary>Writes the script into workDir and runs it with sh as root: directly when this
    /// process is root, else through pkexec (Linux) or osascript (macOS).</summary>
    public async Task RunRootScriptAsync(RootScript script, string workDir, CancellationToken ct)
    {
        if (OperatingSystem.IsWindows())
            throw new InstallerException("Skripte mit Adminrechten gibt es unter Windows nicht.");
        var path = Path.Combine(workDir, "als-root.sh");
        await File.WriteAllTextAsync(path, script.ToString(), ct);

        ProcessResult result;
        bool refused;
        if (IsPrivileged)
        {
            result = await ProcessRunner.RunAsync("/bin/sh", [path], ct, timeout: ScriptLimit);
            refused = false;
        }
        else if (OperatingSystem.IsMacOS())
        {
            // The path goes in as an argument, so no quoting of it reaches AppleScript's text.
            result = await ProcessRunner.RunAsync("/usr/bin/osascript",
                ["-e", "on run argv", "-e", "do shell script \"/bin/sh \" & quoted form of item 1 of argv with administrator privileges",
                 "-e", "end run", path], ct, timeout: ScriptLimit);
            // -128: "User canceled."
            refused = result.ExitCode != 0 && result.Error.Contains("(-128)");
        }
        else
        {
            var pkexec = ProcessRunner.Which("pkexec")
                ?? throw new InstallerException("pkexec fehlt – bitte mit Adminrechten (sudo) erneut starten.");
            result = await ProcessRunner.RunAsync(pkexec, ["/bin/sh", path], ct, timeout: ScriptLimit);
            // 126: the authentication dialog was dismissed or the user is not authorized.
            refused = result.ExitCode == 126;
        }
        if (refused)
            throw new InstallerException("Die Abfrage nach Adminrechten wurde abgelehnt.", Refused);
        if (result.ExitCode != 0)
            throw new InstallerException($"Der Befehl mit Adminrechten meldet Fehler {result.ExitCode}: {Tail(result.Combined)}");
    }
}
