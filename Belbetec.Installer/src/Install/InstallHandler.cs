using Belbetec.Installer.Model;
using Belbetec.Installer.Platform;
using Belbetec.Installer.Service;

namespace Belbetec.Installer.Install;

/// <param name="RebootRequired">Der Paketinstaller verlangt nach einem Neustart – das Programm muss ihn anbieten, statt so zu tun, als sei man fertig.</param>
public sealed record InstallResult(bool RebootRequired = false);

/// <summary>Was ein Handler von der Installation und der Umgebung braucht.</summary>
public sealed class InstallContext
{
    public required ProductOffer Offer { get; init; }
    /// <summary>
    /// Goes to the offer on every access; Offer.Package may be null and this does not check.
    /// </summary>
    public Package Package => Offer.Package;
    public required PlatformInfo Platform { get; init; }
    public required UpdateService Service { get; init; }
    public required Log Log { get; init; }
    public required Elevation Elevation { get; init; }
    /// <summary>Arbeitsverzeichnis für Herunterladen und Entpacken.</summary>
    public required string WorkDir { get; init; }
    /// <summary>Neben den Daten geladene Dateien mit Pfad je Name.</summary>
    public IReadOnlyDictionary<string, string> ExtraFiles { get; init; } = new Dictionary<string, string>();
    /// <summary>Werte je Name.</summary>
    public IReadOnlyDictionary<string, string> Values { get; init; } = new Dictionary<string, string>();
    /// <summary>false, wenn das laufende Produkt nicht beendet werden soll.</summary>
    public bool StopRunning { get; init; } = true;
    public string? File { get; init; }
    public required InstalledState Before { get; init; }
    public required string LogDirectory { get; init; }
    /// <summary>
    /// The entry from the store before this installation; null if none was stored or it failed
    /// verification.
    /// </summary>
    public InstalledRecord? Previous { get; init; }
    /// <summary>
    /// Silent mode is decided by the elevation settings, not by the handler.
    /// </summary>
    public bool Silent => Elevation.Silent;
}

/// <summary>Einer je Installationsart. Den Ablauf – Herunterladen, beenden, installieren, prüfen, merken – erledigt der UpdateService; ein Handler kennt nur das eine Format.</summary>
public abstract class InstallHandler
{
    /// <summary>
    /// Find compares with ordinal equality, so the manifest's type has to match this text exactly,
    /// including case.
    /// </summary>
    public abstract string Type { get; }

    /// <summary>Worauf er losgelassen werden darf.</summary>
    public abstract IReadOnlyCollection<string> Platforms { get; }
    /// <summary>
    /// If false, the handler installs without a downloaded data file.
    /// </summary>
    public virtual bool NeedsFile => true;

    /// <summary>Braucht die Installation ein schreibfähiges Ziel.</summary>
    public virtual bool NeedsTarget => false;
    /// <summary>Höchstens das neueste Paket ist sinnvoll (Paketquellen haben nur die eine Version).</summary>
    public virtual bool LatestOnly => false;
    /// <summary>Ohne gültige Signatur der Datei gibt es kein Paket.</summary>
    public virtual bool VerifyFileSignature => false;
    /// <summary>
    /// Decided per package and platform, so a handler can ask for elevation only for some packages.
    /// </summary>
    public virtual bool NeedsElevatedProcess(Package p, PlatformInfo platform) => false;
    public abstract Task<InstallResult> InstallAsync(InstallContext ctx, CancellationToken ct);
    /// <summary>Warum der Handler das eingetragene Paket nicht einrichten kann; null wenn es geht. Wird geprüft, bevor Dateien geladen und das Programm beendet wird.</summary>
    public virtual string? Problem(Package p) => null;
    /// <summary>Warum das Paket auf diesem Gerät nicht angeboten wird; null, wenn es geht.</summary>
    public virtual string? Unavailable(Package p, PlatformInfo platform) => null;
    /// <summary>Prüft das Ergebnis, bevor der Stand gemerkt wird – ein Fehlschlag bricht die Installation ab und hinterlässt nichts als installiert.</summary>
    public virtual Task VerifyAsync(InstallContext ctx, CancellationToken ct) => Task.CompletedTask;
    /// <summary>Aus welchen Geltungsbereichen der lokal gewählte kommen darf.</summary>
    public virtual IReadOnlyCollection<string> AllowedScopes { get; } = ["benutzer", "system"];
}

/// <summary>
/// Find returns the first handler with a matching Type, so if two share a Type, the one earlier in
/// All wins.
/// </summary>
public static class Handlers
{
    /// <summary>Der Handler für die Installationsart; null, wenn es keinen gibt.</summary>
    public static InstallHandler? Find(string type) => All.FirstOrDefault(h => h.Type == type);

    /// <summary>
    /// A single shared instance per handler serves every installation, so handlers must not keep
    /// state per run.
    /// </summary>
    public static IReadOnlyList<InstallHandler> All { get; } =
    [
        new MsiHandler(), new ExeHandler(), new MsixHandler(), new ZipHandler(), new BinaryGzHandler(),
        new PkgHandler(), new DebHandler(), new RpmHandler(), new PackageSourceHandler(), new ServiceHandler(),
        new ClaudePluginHandler()
    ];
}
