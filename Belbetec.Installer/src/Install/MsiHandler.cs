/*
 * Installs an .msi through the system's msiexec, writing a verbose log named after the project and
 * the current time into the log directory, and maps msiexec exit codes to results or errors.
 */
using Belbetec.Installer.Platform;

namespace Belbetec.Installer.Install;

public sealed class MsiHandler : InstallHandler
{
    public override string Type => "msi";
    public override IReadOnlyCollection<string> Platforms { get; } = new[] { "windows" };
    public override bool VerifyFileSignature => true;

    public override async Task<InstallResult> InstallAsync(InstallContext ctx, CancellationToken ct)
    {
        var log = Path.Combine(ctx.LogDirectory, $"msi-{ctx.Offer.Project}-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        // /qn runs without any UI; /qb! shows basic progress without a cancel button. Package
        // arguments are appended after these fixed ones.
        var args = new List<string> { "/i", ctx.File, ctx.Silent ? "/qn" : "/qb!", "/norestart", "/l*v", log };
        args.AddRange(ctx.Package.Arguments ?? new List<string>());
        var msiexec = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
        var code = await ctx.Elevation.RunWindowsAsync(msiexec, args, ctx.Package.IsSystemScope, ct, true);
        ctx.Log.Detail($"msiexec: Rückgabewert {code}, Protokoll {log}");
        // 1602 means the user cancelled and 1618 that another installation is running; other
        // failures point to the log file.
        return code switch
        {
            0 => new InstallResult(),
            1641 or 3010 => new InstallResult(true),
            1602 => throw new InstallerException("Installation abgebrochen.", 1223),
            1618 => throw new InstallerException("Es läuft schon eine andere Installation. Bitte danach erneut versuchen."),
            _ => throw new InstallerException($"msiexec meldet Fehler {code}. Protokoll: {log}"),
        };
    }
}
