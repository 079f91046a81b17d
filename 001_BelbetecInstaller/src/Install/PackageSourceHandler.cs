using Belbetec.Installer.Platform;
using Belbetec.Installer.Security;

namespace Belbetec.Installer.Install;

/// <summary>Plattformpakete, die dauerhaft an eine eingerichtete Paketquelle gebunden bleiben (APT, DNF, Homebrew). Die Datei wird nicht geladen: das Paketverwaltungswerkzeug verschafft sich die Pakete aus der Quelle.</summary>
public sealed partial class PackageSourceHandler : InstallHandler
{
    public override string Type => "paketquelle";
    public override IReadOnlyCollection<string> Platforms { get; } = new[] { "linux", "macos" };
    public override bool NeedsFile => false;
    public override bool LatestOnly => true;

    /// <summary>
    /// Manifest rules: Linux sources need a key fingerprint and system scope, while Homebrew must
    /// run with user scope.
    /// </summary>
    public override string? Problem(Model.Package p)
    {
        if (p.PackageName == null) return "paket fehlt";
        if (p.Os == "linux" && p.KeyFingerprint == null) return "schluessel (Fingerabdruck der Paketquelle) fehlt";
        if (p.Os == "linux" && !p.IsSystemScope) return "Paketquellen unter Linux brauchen bereich system";
        if (p.Os == "macos" && p.IsSystemScope) return "Homebrew läuft mit bereich benutzer";
        return null;
    }

    public override string? Unavailable(Model.Package p, PlatformInfo platform)
    {
        // An unrecognised distribution is rejected here, before install, so the switch in
        // InstallAsync seldom reaches its throw.
        if (platform.Os == "linux" && platform.Linux == LinuxFamily.Unknown)
            return $"Distribution {platform.LinuxId ?? "unbekannt"} wird nicht unterstützt (apt, dnf oder pacman nötig)";
        if (platform.Os == "macos" && Brew() == null)
            return "Homebrew ist nicht installiert (https://brew.sh)";
        return null;
    }

    public override async Task VerifyAsync(InstallContext ctx, CancellationToken ct)
    {
        // Only Linux sources carry a signing key; Homebrew is left to check its own packages.
        if (ctx.Platform.Os != "linux") return;
        // Debian uses a binary keyring; the other families use an armored key file.
        var key = ctx.Platform.Linux == LinuxFamily.Debian ? "keys/belbetec-archive-keyring.gpg" : "keys/belbetec-repo.asc";
        await KeyAsync(ctx, key, ct);
    }

    /// <summary>Homebrew liegt auf Apple Silicon anders als auf Intel.</summary>
    internal static string? Brew() =>
        new[] { "/opt/homebrew/bin/brew", "/usr/local/bin/brew" }.FirstOrDefault(File.Exists)
        ?? ProcessRunner.Which("brew");

    public override async Task<InstallResult> InstallAsync(InstallContext ctx, CancellationToken ct)
    {
        // Arch passes Unavailable, so pacman needs a script case here too; an unknown family still
        // throws.
        RootScript script = ctx.Platform.Os == "macos" ? BrewScript(ctx) : ctx.Platform.Linux switch
        {
            LinuxFamily.Debian => DebScript(ctx),
            LinuxFamily.Fedora => RpmScript(ctx),
            LinuxFamily.Arch => PacmanScript(ctx),
            _ => throw new InstallerException($"Paketverwaltung unter {ctx.Platform.LinuxId ?? ctx.Platform.Os} nicht unterstützt."),
        };
        await ctx.Elevation.RunRootScriptAsync(script, ctx.WorkDir, ct);
        return new InstallResult();
    }

    private async Task<OpenPgpKey> KeyAsync(InstallContext ctx, string path, CancellationToken ct)
    {
        // Caps the download at 256 KiB, which is enough for a key and keeps an oversized response
        // from being read.
        var data = await ctx.Service.GetBytesAsync(path, 256 * 1024, ct);
        // The fingerprint is non-null because Problem rejects Linux packages that lack one, and
        // VerifyAsync only runs on Linux.
        var key = OpenPgpKey.Load(data, ctx.Package.KeyFingerprint!);
        ctx.Log.Info($"Schlüssel der Paketquelle geprüft ({key.Fingerprint})");
        return key;
    }
}
