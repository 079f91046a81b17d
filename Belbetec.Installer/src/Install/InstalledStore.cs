using System.Text;
using System.Text.Json;

using Belbetec.Installer.Model;
using Belbetec.Installer.Platform;
using Belbetec.Installer.Security;
using Belbetec.Installer.Service;

namespace Belbetec.Installer.Install;

/// <param name="Manifest">Das Manifest, aus dem das Programm kam.</param>
/// <param name="Package">Das Paket daraus, das auf diesem Gerät installiert wurde.</param>
public sealed record InstalledRecord(InstallerManifest Manifest, Package Package);

/// <summary>
/// Merkt sich, welches Produkt aus welchem signierten Manifest mit welchem Paket installiert wurde, damit es später unter "Installiert" angeboten und aktualisiert werden kann.
///
/// Der gemerkte Stand wird nur benutzt, wenn seine Signatur gültig ist.
/// </summary>
public sealed class InstalledStore(string root, ManifestSignature signature)
{
    public static string DefaultRoot(PlatformInfo platform) =>
        TargetPaths.Resolve("{benutzer-daten}/belbetec-installer/installiert", "benutzer", platform);

    /// <summary>
    /// Every access to the store goes through here, so Load and Delete reject the same names as
    /// Save.
    /// </summary>
    private string Dir(string product)
    {
        // Produktnamen kommen aus dem Manifest und sollen ein Verzeichnis unter root benennen – .. oder / im Namen entwichen ihm, und gelöscht würde, wo es nichts einzutragen gibt.
        if (!UpdateService.IsValidProject(product))
            throw new InstallerException($"Produktname {product} ist ungültig");
        return Path.Combine(root, product);
    }

    public void Save(ProductOffer offer)
    {
        // Ohne signiertes Manifest und gewähltes Paket gibt es nichts zu merken.
        if (offer.ManifestBytes is null || offer.ManifestSignatureText is null || offer.Package is null) return;
        var dir = Dir(offer.Project);
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "installer.json"), offer.ManifestBytes);
        // The signature is written separately from the JSON; Load verifies it against exactly
        // these bytes, so they must stay unchanged.
        File.WriteAllText(Path.Combine(dir, "installer.json.sig"), offer.ManifestSignatureText, Encoding.ASCII);
        // installer.json enthält alle Pakete – welches genau zu diesem Gerät passt, gehört aber mit in den Eintrag.
        var choice = new Dictionary<string, string> { ["os"] = offer.Package.Os, ["arch"] = offer.Package.Arch, ["typ"] = offer.Package.Type };
        // paket.json itself is not signed; Load only uses it to pick a package from the verified
        // manifest, and an entry there without a match yields null.
        File.WriteAllBytes(Path.Combine(dir, "paket.json"), JsonSerializer.SerializeToUtf8Bytes(choice, JsonContext.Default.DictionaryStringString));
    }

    /// <summary>Lädt den gemerkten Stand; null, wenn er fehlt, unlesbar ist, keine gültige Signatur hat oder das Paket darin nicht mehr passt.</summary>
    public InstalledRecord? Load(string product, Log log)
    {
        try
        {
            var dir = Dir(product);
            var json = File.ReadAllBytes(Path.Combine(dir, "installer.json"));
            var sig = File.ReadAllText(Path.Combine(dir, "installer.json.sig"), Encoding.ASCII);
            // The check comes before parsing, so unsigned content never reaches the parser.
            if (!signature.Verify(json, sig))
            {
                log.Warning($"{product}: gemerkter Stand hat keine gültige Signatur – wird nicht benutzt");
                return null;
            }
            var manifest = ManifestValidator.Parse(json);
            // The manifest's own version is passed, so this checks the product and header but does
            // not require any particular version.
            ManifestValidator.ValidateHeader(manifest, product, manifest.Version);
            var choice = JsonSerializer.Deserialize(File.ReadAllBytes(Path.Combine(dir, "paket.json")), JsonContext.Default.DictionaryStringString) ?? new Dictionary<string, string>();
            // A missing key gives null and matches no package unless the package field is also
            // null.
            var package = manifest.Packages.Find(p => p.Os == choice.GetValueOrDefault("os") && p.Arch == choice.GetValueOrDefault("arch") && p.Type == choice.GetValueOrDefault("typ"));
            if (package is null || ManifestValidator.PackageProblem(package) is not null) return null;
            return new InstalledRecord(manifest, package);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InstallerException)
        {
            // Any unreadable or invalid state counts as "not installed" and is not logged; only a
            // bad signature produces a warning.
            return null;
        }
    }

    public void Delete(string product)
    {
        try
        {
            var dir = Dir(product);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
