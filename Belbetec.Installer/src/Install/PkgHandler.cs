/*
 * Installs a macOS .pkg for the system scope only. VerifyAsync first checks the package signature
 * with pkgutil, then Gatekeeper's install assessment with spctl, and throws on either non-zero
 * exit; InstallAsync then runs Apple's installer tool onto the root volume inside a root script.
 */
using Belbetec.Installer.Platform;

namespace Belbetec.Installer.Install;

public sealed class PkgHandler : InstallHandler
{
    public override string Type => "pkg";
    public override IReadOnlyCollection<string> Platforms { get; } = new[] { "macos" };
    public override IReadOnlyCollection<string> AllowedScopes { get; } = new[] { "system" };

    public override async Task VerifyAsync(InstallContext ctx, CancellationToken ct)
    {
        var signature = await ProcessRunner.RunAsync(
            "/usr/sbin/pkgutil",
            new[] { "--check-signature", ctx.File },
            ct,
            new Dictionary<string, string>());
        if (signature.ExitCode != 0)
            throw new InstallerException("Die Signatur des Pakets ist ungültig: " + Elevation.Tail(signature.Combined, 4));
        // Reached only after pkgutil passed; spctl can still reject a package that is signed but
        // not notarized or not accepted by Gatekeeper.
        var assessment = await ProcessRunner.RunAsync(
            "/usr/sbin/spctl",
            new[] { "--assess", "--type", "install", "--verbose", ctx.File },
            ct,
            new Dictionary<string, string>());
        if (assessment.ExitCode != 0)
            throw new InstallerException("Das Paket wird von Gatekeeper abgelehnt (Signatur oder Notarisierung): " + Elevation.Tail(assessment.Combined, 4));
        ctx.Log.Info("Signatur und Notarisierung geprüft");
    }

    public override async Task<InstallResult> InstallAsync(InstallContext ctx, CancellationToken ct)
    {
        await ctx.Elevation.RunRootScriptAsync(
            new RootScript().Run("/usr/sbin/installer", "-pkg", ctx.File, "-target", "/"),
            ctx.WorkDir, ct);
        return new InstallResult();
    }
}
