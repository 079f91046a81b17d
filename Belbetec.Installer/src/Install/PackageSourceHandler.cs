using Belbetec.Installer.Platform;
using Belbetec.Installer.Security;

namespace Belbetec.Installer.Install;

/// <summary>Plattformpakete, die dauerhaft an eine eingerichtete Paketquelle gebunden bleiben (APT, DNF, pacman, Homebrew). Die Datei wird nicht geladen: das Paketverwaltungswerkzeug verschafft sich die Pakete aus der Quelle.</summary>
public sealed class PackageSourceHandler : InstallHandler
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
        await KeyAsync(ctx, ct);
    }

    /// <summary>Homebrew liegt auf Apple Silicon anders als auf Intel.</summary>
    internal static string? Brew() =>
        new[] { "/opt/homebrew/bin/brew", "/usr/local/bin/brew" }.FirstOrDefault(File.Exists)
        ?? ProcessRunner.Which("brew");

    public override async Task<InstallResult> InstallAsync(InstallContext ctx, CancellationToken ct)
    {
        // Homebrew läuft als der Benutzer selbst – brew verweigert den Lauf als root.
        if (ctx.Platform.Os == "macos")
        {
            await BrewAsync(ctx, ct);
            return new InstallResult();
        }
        // The key is fetched and checked again here; the script installs exactly this one.
        var key = await KeyAsync(ctx, ct);
        // Arch passes Unavailable, so pacman needs a script case here too; an unknown family still
        // throws.
        RootScript script = ctx.Platform.Linux switch
        {
            LinuxFamily.Debian => DebScript(ctx, key),
            LinuxFamily.Fedora => RpmScript(ctx, key),
            LinuxFamily.Arch => PacmanScript(ctx, key),
            _ => throw new InstallerException($"Paketverwaltung unter {ctx.Platform.LinuxId ?? ctx.Platform.Os} nicht unterstützt."),
        };
        await ctx.Elevation.RunRootScriptAsync(script, ctx.WorkDir, ct);
        return new InstallResult();
    }

    const string AptKeyring = "/usr/share/keyrings/belbetec-archive-keyring.gpg";
    const string AptList = "/etc/apt/sources.list.d/belbetec.list";
    const string RpmKey = "/etc/pki/rpm-gpg/RPM-GPG-KEY-belbetec";
    const string PacmanInclude = "/etc/pacman.d/belbetec.conf";

    /// <summary>Schreibt eine Datei in den Arbeitsordner, aus dem das Skript sie an ihren Platz legt.</summary>
    static string Stage(InstallContext ctx, string name, string text)
    {
        var path = Path.Combine(ctx.WorkDir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>APT: Schlüsselbund, flache Quelle unter apt/, nur diese Quelle auffrischen, Paket installieren.</summary>
    static RootScript DebScript(InstallContext ctx, OpenPgpKey key)
    {
        var keyring = Path.Combine(ctx.WorkDir, "belbetec-archive-keyring.gpg");
        File.WriteAllBytes(keyring, key.Keyring);
        var list = Stage(ctx, "belbetec.list", $"deb [signed-by={AptKeyring}] {ctx.Service.BaseUri}apt/ ./\n");
        return new RootScript()
            .Run("install", "-m", "644", keyring, AptKeyring)
            .Run("install", "-m", "644", list, AptList)
            .Run("apt-get", "update", "-o", $"Dir::Etc::sourcelist={AptList}", "-o", "Dir::Etc::sourceparts=-", "-o", "APT::Get::List-Cleanup=0")
            .Run("env", "DEBIAN_FRONTEND=noninteractive", "apt-get", "install", "-y", ctx.Package.PackageName!);
    }

    /// <summary>DNF: Schlüssel importieren, Quelle unter rpm/ eintragen, auffrischen, Paket installieren.</summary>
    static RootScript RpmScript(InstallContext ctx, OpenPgpKey key)
    {
        var keyFile = Stage(ctx, "belbetec-repo.asc", key.Armored);
        var repo = Stage(ctx, "belbetec.repo",
            $"[belbetec]\nname=belbetec\nbaseurl={ctx.Service.BaseUri}rpm/\nenabled=1\ngpgcheck=1\nrepo_gpgcheck=1\ngpgkey=file://{RpmKey}\n");
        return new RootScript()
            .Run("install", "-m", "644", keyFile, RpmKey)
            .Run("rpm", "--import", RpmKey)
            .Run("install", "-m", "644", repo, "/etc/yum.repos.d/belbetec.repo")
            .Run("dnf", "makecache", "--repo", "belbetec")
            .Run("dnf", "install", "-y", ctx.Package.PackageName!);
    }

    /// <summary>pacman: Schlüssel aufnehmen und lokal beglaubigen, Quelle unter pacman/ einbinden, auffrischen, Paket installieren.</summary>
    static RootScript PacmanScript(InstallContext ctx, OpenPgpKey key)
    {
        var keyFile = Stage(ctx, "belbetec-repo.asc", key.Armored);
        var server = Stage(ctx, "belbetec.conf", $"Server = {ctx.Service.BaseUri}pacman/\n");
        return new RootScript()
            .Run("pacman-key", "--add", keyFile)
            .Run("pacman-key", "--lsign-key", key.Fingerprint)
            .Run("install", "-m", "644", server, PacmanInclude)
            // pacman.conf kennt keinen Ordner für Quellen: der Abschnitt wird einmal angehängt.
            .Run("sh", "-c", $"grep -qxF 'Include = {PacmanInclude}' /etc/pacman.conf || printf '\\n[belbetec]\\nInclude = {PacmanInclude}\\n' >> /etc/pacman.conf")
            .Run("pacman", "-Sy", "--noconfirm", ctx.Package.PackageName!);
    }

    /// <summary>Homebrew: Tap unter brew/ eintragen, auffrischen, Paket installieren – ohne root.</summary>
    static async Task BrewAsync(InstallContext ctx, CancellationToken ct)
    {
        var brew = Brew() ?? throw new InstallerException("Homebrew ist nicht installiert (https://brew.sh)", 3);
        List<string>[] steps =
        [
            ["tap", "belbetec/belbetec", $"{ctx.Service.BaseUri}brew/"],
            ["update"],
            ["install", $"belbetec/belbetec/{ctx.Package.PackageName}"],
        ];
        foreach (var args in steps)
        {
            var result = await ProcessRunner.RunAsync(brew, args, ct, timeout: TimeSpan.FromMinutes(30));
            if (result.Combined.Length > 0) ctx.Log.Detail(result.Combined);
            if (result.ExitCode != 0)
                throw new InstallerException($"brew {string.Join(' ', args)} meldet Fehler {result.ExitCode}: {Elevation.Tail(result.Combined, 4)}");
        }
    }

    /// <summary>Der Schlüssel der Quelle; Debian nimmt ihn als binären Schlüsselbund, die anderen als Textdatei.</summary>
    private static async Task<OpenPgpKey> KeyAsync(InstallContext ctx, CancellationToken ct)
    {
        var path = ctx.Platform.Linux == LinuxFamily.Debian ? "keys/belbetec-archive-keyring.gpg" : "keys/belbetec-repo.asc";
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
