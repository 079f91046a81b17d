using Belbetec.Installer.Platform;
using Belbetec.Installer.Security;

namespace Belbetec.Installer.Install;

/// <summary>Einzelprogramm, das als .gz-Datei bereitgestellt wird: entpacken,
/// die Signatur prüfen und als Datei auf das Ziel schreiben.</summary>
public sealed class BinaryGzHandler : InstallHandler
{
    public override string Type => "binaer-gz";
    public override IReadOnlyCollection<string> Platforms { get; } = ["windows", "macos", "linux"];
    public override bool NeedsTarget => true;

    public override bool NeedsElevatedProcess(Model.Package p, PlatformInfo platform)
        => platform.Os == "windows" && p.IsSystemScope;

    /// <summary>
    /// A package without a file passes this check; a file name must end in ".gz" (case-sensitive).
    /// </summary>
    public override string? Problem(Model.Package p)
        => p.File is null || p.File.EndsWith(".gz", StringComparison.Ordinal)
            ? null : "datei muss auf .gz enden";

    public override async Task VerifyAsync(InstallContext ctx, CancellationToken ct)
        => await UnpackAndVerifyAsync(ctx, ct);

    static async Task<string> UnpackAndVerifyAsync(InstallContext ctx, CancellationToken ct)
    {
        // The target is resolved here only to borrow its file name for the temporary file.
        var dest = TargetPaths.Resolve(ctx.Package.Target!, ctx.Package.Scope, ctx.Platform);
        // The temporary file carries the target's file name, so the signature check sees the same
        // name that is later installed.
        var tempFile = Path.Combine(ctx.WorkDir, Path.GetFileName(dest));
        // 2L << 30 = 2 GiB is the limit on the unpacked size.
        await FileOps.GunzipAsync(ctx.File!, tempFile, maxBytes: 2L << 30, ct);
        // Entpackt entsteht eine einfache Datei; das Programm muss ausführbar sein (Windows kennt das Recht nicht).
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(tempFile, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);

        // Gleicher Mindeststandard für Einzelprogramme: entpacktes Programm ist
        // vor dem Zugriff auf das Ziel zu prüfen.
        Authenticode.Verify(tempFile, "belbetec Computer & Software e.U.");
        ctx.Log.Info("Signatur des Programms geprüft");
        return tempFile;
    }

    public override async Task<InstallResult> InstallAsync(InstallContext ctx, CancellationToken ct)
    {
        var dest = TargetPaths.Resolve(ctx.Package.Target!, ctx.Package.Scope, ctx.Platform);

        // Unpacks and verifies anew; ReplaceFile runs only if the signature check did not throw.
        var tempFile = await UnpackAndVerifyAsync(ctx, ct);
        ctx.Log.Info("kopiere nach " + dest);
        FileOps.ReplaceFile(tempFile, dest, ctx.Log);

        return new InstallResult(RebootRequired: false);
    }
}
