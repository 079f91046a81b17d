/*
 * Installs a downloaded .rpm on Fedora-family Linux by handing the file to dnf install -y in a
 * root script; other distributions get an unavailability message, and only the system scope is
 * allowed.
 */
using Belbetec.Installer.Platform;

namespace Belbetec.Installer.Install;

public sealed class RpmHandler : InstallHandler
{
    public override string Type => "rpm";
    public override IReadOnlyCollection<string> Platforms { get; } = new[] { "linux" };
    public override IReadOnlyCollection<string> AllowedScopes { get; } = new[] { "system" };
    public override string? Unavailable(Model.Package p, PlatformInfo platform) =>
        platform.Linux != LinuxFamily.Fedora ? "nur für Fedora/RHEL" : null;

    public override async Task<InstallResult> InstallAsync(InstallContext ctx, CancellationToken ct)
    {
        // dnf installs the local file and fetches its dependencies from the configured
        // repositories; -y suppresses the prompt.
        var script = new RootScript().Then(new List<string> { "dnf", "install", "-y", ctx.File });
        await ctx.Elevation.RunRootScriptAsync(script, ctx.WorkDir, ct);
        return new InstallResult();
    }
}
