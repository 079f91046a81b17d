/*
 * Runs a Windows .exe setup with the package's arguments and turns its exit code into an install
 * result. For a user-scope package while the installer itself is privileged, it first tries to
 * start the setup unprivileged through UserProcess, and falls back to the elevated path if the
 * same-user check or the start fails. Before an update, a still-running earlier version, located
 * through the detection command's first entry, is either stopped or makes the install abort. Exit
 * code 0 is success, 1641 and 3010 give a result with restart set, and any other code throws.
 */
using Belbetec.Installer.Platform;

namespace Belbetec.Installer.Install;

public sealed class ExeHandler : InstallHandler
{
    public override string Type => "exe";
    public override IReadOnlyCollection<string> Platforms { get; } = new[] { "windows" };
    public override bool VerifyFileSignature => true;

    public override string? Problem(Model.Package p) =>
        p.File != null && !p.File.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? "datei muss auf .exe enden" : null;

    public override async Task<InstallResult> InstallAsync(InstallContext ctx, CancellationToken ct)
    {
        // Eine Nutzerinstallation startet ohne Adminrechte, auch wenn der Installer selbst erhöht läuft.
        var userMode = !ctx.Package.IsSystemScope && Elevation.IsPrivileged;
        // If EnsureSameUser throws, the error is only logged and userMode is cleared, so the
        // install continues elevated instead of failing.
        if (userMode) try
            {
                UserProcess.EnsureSameUser();
            }
            catch (InstallerException f)
            {
                ctx.Log.Detail("Start ohne Adminrechte nicht möglich, starte wie bisher: " + f.Message);
                userMode = false;
            }
        // Eine laufende Vorgängerversion blockiert den Setup-Start.
        var updating = ctx.Before.Installed && (ctx.Before.Version == null || Versions.Compare(ctx.Before.Version, ctx.Offer.Version) < 0);
        // An update means installed with an unknown version or an older one (installed 1.2,
        // offered 1.3 gives Compare < 0); the running-program check happens only then, and only
        // when a non-empty detection command exists.
        if (ctx.Package.StopRunning && updating && ctx.Package.Detection?.Command is { Count: > 0 } detectionCommand)
        {
            var target = TargetPaths.Expand(detectionCommand[0], ctx.Platform);
            // With StopRunning set on the context the program is stopped; otherwise a running copy
            // aborts with ProgramRunningException before the setup starts.
            if (ctx.StopRunning) await RunningProgram.StopAsync(target, ctx.Log, ct);
            else if (RunningProgram.IsRunning(target))
                throw new ProgramRunningException(Path.GetFileName(target) + " läuft gerade; die tägliche Aufgabe beendet es nicht. Das Update folgt, wenn das Programm nicht läuft, oder über die Oberfläche des belbetec Installers.");
        }
        // A null argument list becomes empty, so the logging and both start paths always get a
        // list.
        List<string> args = ctx.Package.Arguments ?? new List<string>();
        int? userCode = null;
        if (userMode)
        {
            ctx.Log.Info($"starte ohne Adminrechte: {Path.GetFileName(ctx.File)} {ProcessRunner.JoinWindowsArguments(args)}");
            try
            {
                ProcessResult run = await UserProcess.RunAsync(ctx.File, args, ct, timeout: TimeSpan.FromMinutes(30));
                userCode = run.ExitCode;
            }
            catch (UserStartException f)
            {
                ctx.Log.Warning(f.Message + " – starte wie bisher");
            }
        }
        // userCode stays null when user mode was off or UserStartException was caught, and exactly
        // then the setup is run through the elevation path.
        int code = userCode ?? await ctx.Elevation.RunWindowsAsync(ctx.File, args, ctx.Package.IsSystemScope, ct, false);
        ctx.Log.Detail($"{Path.GetFileName(ctx.File)}: Rückgabewert {code}");
        return code switch
        {
            0 => new InstallResult(),
            1641 or 3010 => new InstallResult(true),
            _ => throw new InstallerException($"{Path.GetFileName(ctx.File)} meldet Fehler {code}"),
        };
    }
}
