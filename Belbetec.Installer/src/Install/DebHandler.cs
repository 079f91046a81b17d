/*
 * Installs a downloaded .deb file on Debian-family Linux by running apt-get install -y on it
 * inside a root script; it is offered only for the system scope and reports itself unavailable on
 * other distributions.
 */
using Belbetec.Installer.Platform;

namespace Belbetec.Installer.Install;

public sealed class DebHandler : InstallHandler
{
    public override string Type => "deb";
    public override IReadOnlyCollection<string> Platforms { get; } = new[] { "linux" };
    public override IReadOnlyCollection<string> AllowedScopes { get; } = new[] { "system" };
    public override string? Unavailable(Model.Package p, PlatformInfo platform) =>
        platform.Linux != LinuxFamily.Debian ? "nur für Debian/Ubuntu" : null;

    public override async Task<InstallResult> InstallAsync(InstallContext ctx, CancellationToken ct)
    {
        // The local file path is handed to apt-get, which also pulls the package's dependencies
        // from the configured sources; -y keeps it from waiting for confirmation.
        var script = new RootScript().Then(new List<string> { "apt-get", "install", "-y", ctx.File });
        await ctx.Elevation.RunRootScriptAsync(script, ctx.WorkDir, ct);
        return new InstallResult();
    }
}
