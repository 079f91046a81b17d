using Belbetec.Installer.Platform;
using Belbetec.Installer.Security;

namespace Belbetec.Installer.Install;

/// <summary>Archivformat: Inhalt vollständig entpacken und die Signatur der
/// enthaltenen Programme prüfen, dann als ein Verzeichnis auf das Ziel schreiben.</summary>
public sealed class ZipHandler : InstallHandler
{
    public override string Type => "zip";
    public override IReadOnlyCollection<string> Platforms { get; } = ["windows", "macos", "linux"];
    public override bool NeedsTarget => true;

    public override bool NeedsElevatedProcess(Model.Package p, PlatformInfo platform)
        => platform.Os == "windows" && p.IsSystemScope;

    public override async Task VerifyAsync(InstallContext ctx, CancellationToken ct)
    {
        // Der Inhalt bleibt im Arbeitsverzeichnis; das Ziel bleibt unberührt.
        await ExtractAndVerifyAsync(ctx, ct);
    }

    static async Task<string> ExtractAndVerifyAsync(InstallContext ctx, CancellationToken ct)
    {
        // Fixed subdirectory of the work directory; extraction always lands here.
        var stage = Path.Combine(ctx.WorkDir, "entpackt");
        Directory.CreateDirectory(stage);
        // Manche Archive legen ihren Inhalt in ein einzelnes Unterverzeichnis.
        FileOps.ExtractZip(ctx.File, stage);
        // If the archive holds exactly one top-level directory, that directory becomes the content
        // root, so the target receives its contents without the extra level.
        var src = FileOps.SingleTopDirectory(stage) ?? stage;

        await VerifyContentAsync(src, ctx, ct);
        return src;
    }

    /// <summary>Nach dem Entpacken wird der Inhalt VOR jedem Schreiben geprüft;
    /// ein Programmpaket ohne Programm ist kein Archiv mit Programm.</summary>
    static async Task VerifyContentAsync(string root, InstallContext ctx, CancellationToken ct)
    {
        // Only .exe and .msi files count as programs and are signature-checked; other files are
        // copied unchecked.
        var programs = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Where(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                     || f.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // On Windows an archive without any .exe or .msi fails verification, so nothing is written;
        // archives for macOS and Linux hold no such files.
        if (programs.Count == 0 && ctx.Platform.Os == "windows")
            throw new VerificationException("Archiv enthält kein Programm (.exe)");

        // Jedes Programm im Archiv einzeln prüfen: stimmt ein einziges Programm
        // nicht mit dem Hersteller überein, bricht die Prüfung ab, BEVOR
        // irgendetwas ins Ziel geschrieben wird.
        foreach (var program in programs)
            Authenticode.Verify(program, "belbetec Computer & Software e.U.");
        ctx.Log.Info($"Signatur von {programs.Count} Programm(en) geprüft");
    }

    public override async Task<InstallResult> InstallAsync(InstallContext ctx, CancellationToken ct)
    {
        var dest = TargetPaths.Resolve(ctx.Package.Target, ctx.Package.Scope, ctx.Platform);
        // Extracts and verifies again rather than reusing an earlier VerifyAsync run; the target
        // is replaced only after every program has passed.
        var src = await ExtractAndVerifyAsync(ctx, ct);
        ctx.Log.Info("kopiere nach " + dest);
        FileOps.ReplaceDirectory(src, dest, ctx.Log);

        // Installing an archive never requires a restart.
        return new InstallResult(false);
    }
}
