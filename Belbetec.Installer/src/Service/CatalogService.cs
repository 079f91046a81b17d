/*
 * Builds this machine's install offers from the update service's catalog and per-project release
 * data. ListAsync keeps catalog entries with a fitting platform and loads them concurrently
 * through LoadAsync. It splits the results into offers and per-project problems, so one failing
 * project does not stop the list. LoadAsync picks a release, then fetches installer.json and its
 * signature, verifying the signature before parsing. It then walks the fitting packages until one
 * is usable. When none is usable, it still returns an offer, without a package, carrying the
 * reason.
 */
using Belbetec.Installer.Install;
using Belbetec.Installer.Model;
using Belbetec.Installer.Platform;
using Belbetec.Installer.Security;
using Belbetec.Installer.Versioning;

namespace Belbetec.Installer.Service;

/// Ein Angebot im Katalog: ein Produkt mit seinem Release, seinem Manifest und der für diesen Rechner passenden Datei.
public sealed record ProductOffer(string Project, ReleaseInfo Release, InstallerManifest Manifest,
    Package? Package, ReleaseFile File, string Reason, IReadOnlyList<string> Warnings,
    bool NeedsNewerInstaller = false)
{
    public string Version => Release.Version;

    /// Der angezeigte Name: <c>DisplayName</c>, sonst der <c>name</c> aus dem Manifest.
    public string Name => DisplayName ?? Manifest.Name;
    public string? DisplayName { get; init; }

    /// Das Symbol des Produkts; <c>null</c>, wenn keines angegeben ist.
    public string? Icon { get; init; }

    public bool Installable => Package is not null;

    /// Der unterschriebene Text des Installer-Manifests und die Signatur darüber.
    public byte[]? ManifestBytes { get; init; }
    /// <summary>
    /// Set together with ManifestBytes.
    /// </summary>
    public string? ManifestSignatureText { get; init; }
}

/// Ein Release, aus dem sich kein Angebot ergab; wird gemeldet, ist aber nicht fatal.
public sealed record CatalogProblem(string Project, string Message);

public sealed record CatalogResult(IReadOnlyList<ProductOffer> Offers, IReadOnlyList<CatalogProblem> Problems);

/// <summary>
/// Baut aus Katalog, Projekt und signierter installer.json die Angebote für dieses System.
/// </summary>
public sealed class CatalogService(UpdateService service, PlatformInfo platform, ManifestSignature signature, Log log)
{
    /// <summary>Jedes Produkt des Katalogs für dieses System; was bei einem schiefgeht, wird ein CatalogProblem.</summary>
    public async Task<CatalogResult> ListAsync(CancellationToken ct)
    {
        var entries = (await service.CatalogAsync(ct)).Where(e => e.Platforms.Any(p => platform.Fits(p.Os, p.Arch))).ToList();
        // Task.WhenAll runs all loads concurrently and returns their results in entry order, which
        // the two lists below keep.
        var loaded = await Task.WhenAll(entries.Select(async entry =>
        {
            // Only InstallerException and its subclasses, such as NoInstallerManifestException,
            // become a CatalogProblem; other exception types propagate out of WhenAll.
            try
            {
                var offer = await LoadAsync(entry.Project, null, ct);
                // The catalog's display name and icon override those on the loaded offer.
                return (Offer: offer with { DisplayName = entry.DisplayName, Icon = entry.Icon }, Problem: (CatalogProblem?)null);
            }
            catch (InstallerException ex)
            {
                log.Detail($"{entry.Project}: {ex}");
                return (Offer: (ProductOffer?)null, Problem: new CatalogProblem(entry.Project, ex.Message));
            }
        }));
        return new CatalogResult([.. loaded.Select(x => x.Offer).OfType<ProductOffer>()],
            [.. loaded.Select(x => x.Problem).OfType<CatalogProblem>()]);
    }

    /// <summary>
    /// Das Angebot für eine Version (null: die neueste). Ohne passendes Paket ist es nicht installierbar und nennt
    /// den Grund.
    /// </summary>
    public async Task<ProductOffer> LoadAsync(string project, string? version, CancellationToken ct)
    {
        var detail = await service.ProjectAsync(project, ct);
        // The latest version comes from detail.Latest, then from a version flagged Latest, then
        // from the highest non-draft by Versions.Compare (ascending order, last element).
        var latest = detail.Latest ?? detail.Versions.FirstOrDefault(v => v.Latest)?.Version
            ?? detail.Versions.Where(v => !v.Draft).Select(v => v.Version).Order(Comparer<string>.Create(Versions.Compare)).LastOrDefault();
        // Drafts are never chosen, even when requested by exact version; both failures exit with
        // code 3.
        var release = detail.Versions.FirstOrDefault(v => v.Version == (version ?? latest) && !v.Draft)
            ?? throw new InstallerException(version is null
                ? $"{project} hat keine veröffentlichte Version"
                : $"{project} {version} gibt es nicht", 3);
        if (!Regexes.VersionLabel().IsMatch(release.Version))
            throw new InstallerException($"{project}: Version \"{release.Version}\" ist ungültig");
        // Files without a URL get a relative path under projekte/{project}/{version}/ with the
        // escaped file name; this fills the release's own file objects.
        foreach (var f in release.Files)
            f.Url ??= $"projekte/{project}/{release.Version}/{Uri.EscapeDataString(f.Name)}";

        var manifestFile = release.Files.Find(f => f.Name == "installer.json");
        var signatureFile = release.Files.Find(f => f.Name == "installer.json.sig");
        if (manifestFile is null || signatureFile is null) throw new NoInstallerManifestException(project, release.Version);
        // The size limits passed are 1 MiB for the manifest and 4096 bytes for the signature.
        var bytes = await service.GetBytesAsync(manifestFile.Url!, 1024 * 1024, ct);
        var signatureText = System.Text.Encoding.ASCII.GetString(await service.GetBytesAsync(signatureFile.Url!, 4096, ct));
        // The signature is checked on the raw bytes before Parse, so an unsigned manifest is never
        // parsed.
        if (!signature.Verify(bytes, signatureText))
            throw new VerificationException($"{project} {release.Version}: installer.json hat keine gültige Signatur");
        var manifest = ManifestValidator.Parse(bytes);
        ManifestValidator.ValidateHeader(manifest, project, release.Version);

        var warnings = new List<string>();
        // Every offer built here shares the same warnings list, so warnings raised while checking
        // earlier candidates stay on the returned offer.
        ProductOffer Offer(Package? package, ReleaseFile file, string reason, bool newer = false) =>
            new(project, release, manifest, package, file, reason, warnings, newer)
            { ManifestBytes = bytes, ManifestSignatureText = signatureText };

        // A manifest requiring a newer installer yields a non-installable offer with
        // NeedsNewerInstaller set, before any package is examined.
        if (manifest.MinInstaller is { } min && Versions.Compare(min, Versions.Current) > 0)
            return Offer(null, manifestFile,
                $"{manifest.Name} {release.Version} braucht den belbetec Installer {min} (dieser: {Versions.Current}).", true);

        // OrderBy is stable: exact architecture matches come first, the other fitting packages
        // follow in manifest order; on arm64 with packages [x64, arm64], arm64 is tried first.
        var candidates = manifest.Packages.Where(p => platform.Fits(p.Os, p.Arch)).OrderBy(p => p.Arch == platform.Arch ? 0 : 1).ToList();
        if (candidates.Count == 0) return Offer(null, manifestFile, $"{manifest.Name} gibt es nicht für {platform}");
        string? firstReason = null;
        foreach (var package in candidates)
        {
            var file = manifestFile;
            var reason = ManifestValidator.PackageProblem(package);
            if (reason is null)
            {
                // A handler is assumed to exist for the type because PackageProblem already
                // returned null for this package.
                var handler = Handlers.Find(package.Type)!;
                // A LatestOnly handler rejects any release other than the computed latest version.
                reason = handler.Unavailable(package, platform)
                    ?? (handler.LatestOnly && release.Version != latest
                        ? $"typ {package.Type}: nur die neueste Version ({latest}) ist installierbar" : null);
                if (reason is null && handler.NeedsFile)
                {
                    file = release.Files.Find(f => f.Name == package.File);
                    // The main file is checked first, then each extra file; the first problem
                    // found becomes the reason.
                    reason = FileProblem(release, package.File!, file)
                        ?? package.ExtraFiles?.Select(x => FileProblem(release, x.File, release.Files.Find(f => f.Name == x.File)))
                            .FirstOrDefault(x => x is not null);
                    // A size or hash mismatch only adds a warning; the signed manifest's values
                    // govern.
                    if (file is not null && (file.Size != package.Size || !string.Equals(file.Sha256, package.Sha256, StringComparison.OrdinalIgnoreCase)))
                        warnings.Add($"Update-Dienst nennt für {file.Name} andere Größe oder SHA-256 als die signierte installer.json; es gilt die installer.json");
                }
            }
            // The first candidate without a reason wins; if its handler needs no file, the offer
            // points at installer.json.
            if (reason is null) return Offer(package, file!, "");
            firstReason ??= reason;
        }
        // firstReason is set here because candidates is non-empty and every iteration that does
        // not return assigns it.
        return Offer(null, manifestFile, firstReason!);
    }

    /// <summary>Fehlt die Datei im Release oder hat der Update-Dienst sie nicht als ok geprüft: warum.</summary>
    private static string? FileProblem(ReleaseInfo release, string name, ReleaseFile? file) =>
        file is null ? $"{name} fehlt in Version {release.Version}"
        : file.Check is not { IsOk: true } ? $"Prüfung von {name} durch den Update-Dienst: {file.Check?.Status ?? "fehlt"}{(file.Check?.Detail is { } d ? $" ({d})" : "")}"
        : null;
}
