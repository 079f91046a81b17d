using Belbetec.Installer.Model;

namespace Belbetec.Installer.Service;

/// Ein Angebot im Katalog: ein Produkt mit seinem Release, seinem Manifest und der für diesen Rechner passenden Datei.
public sealed record ProductOffer(string Project, ReleaseInfo Release, InstallerManifest Manifest,
    Package? Package, ReleaseFile File, string Reason, IReadOnlyList<string> Warnings,
    bool NeedsNewerInstaller = false)
{
    /// <summary>
    /// Always the release version; there is no separate offer version.
    /// </summary>
    public string Version => Release.Version;

    /// Der angezeigte Name: <c>DisplayName</c>, sonst der <c>name</c> aus dem Manifest.
    public string Name => DisplayName ?? Manifest.Name;
    public string? DisplayName { get; init; }

    /// Das Symbol des Produkts; <c>null</c>, wenn keines angegeben ist.
    public string? Icon { get; init; }

    /// <summary>
    /// An offer without a package still appears in the catalog, for example with its Reason, but it
    /// cannot be installed.
    /// </summary>
    public bool Installable => Package is not null;

    /// Der unterschriebene Text des Installer-Manifests und die Signatur darüber; <c>null</c> bei Releases ohne Signatur.
    public byte[]? ManifestBytes { get; init; }
    /// <summary>
    /// Either both signature properties are set or neither is, according to the ManifestBytes
    /// comment.
    /// </summary>
    public string? ManifestSignatureText { get; init; }
}

/// Ein Release, aus dem sich kein Angebot ergab; wird gemeldet, ist aber nicht fatal.
public sealed record CatalogProblem(string Project, string Message);

/// <summary>
/// Problems never stop the catalog; the offers that could be built are returned alongside them.
/// </summary>
public sealed record CatalogResult(IReadOnlyList<ProductOffer> Offers, IReadOnlyList<CatalogProblem> Problems);
