using System.Text;
using System.Text.Json;
using Belbetec.Installer.Net;
using Belbetec.Installer.Model;
using Belbetec.Installer.Platform;
using Belbetec.Installer.Security;
using Belbetec.Installer.Versioning;

namespace Belbetec.Installer.Service;

/// <param name="Version">die neuere Version des Installers</param>
/// <param name="File">ihre Datei für dieses System, laut signiertem Update-Manifest</param>
/// <param name="Path">wohin DownloadAsync sie legt: BaseDirectory()/{version}/{name}</param>
public sealed record SelfUpdateInfo(string Version, UpdateFile File, string Path);

/// <summary>
/// Neuere Versionen des Installers selbst: installer/update.json (signiert) nennt sie, geladen werden sie nach
/// BaseDirectory().
/// </summary>
public sealed class SelfUpdate(UpdateService service, PlatformInfo platform, ManifestSignature signature, Log log)
{
    /// <summary>Wo neuere Versionen des Installers liegen: {benutzer-daten}/belbetec-installer/versionen.</summary>
    public static string BaseDirectory() =>
        TargetPaths.Resolve("{benutzer-daten}/belbetec-installer/versionen", "benutzer", PlatformInfo.Current);

    public static bool IsSameFile(string? a, string? b) =>
        a is not null && b is not null && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
            OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);

    /// <summary>Die neuere Version für dieses System; null, wenn das signierte Update-Manifest keine nennt.</summary>
    public async Task<SelfUpdateInfo?> CheckAsync(CancellationToken ct)
    {
        var bytes = await service.GetBytesAsync("installer/update.json", 256 * 1024, ct);
        var signatureText = Encoding.ASCII.GetString(await service.GetBytesAsync("installer/update.json.sig", 4096, ct));
        if (!signature.Verify(bytes, signatureText))
            throw new VerificationException("installer/update.json hat keine gültige Signatur");
        UpdateManifest manifest;
        try
        {
            manifest = JsonSerializer.Deserialize(bytes, JsonContext.Default.UpdateManifest) ?? throw new JsonException("leer");
        }
        catch (JsonException ex)
        {
            throw new InstallerException($"installer/update.json ist kein gültiges JSON: {ex.Message}", 1, ex);
        }

        if (Versions.Compare(manifest.Version, Versions.Current) <= 0) return null;
        var file = manifest.Files
            .Where(f => platform.Fits(f.Os, f.Arch))
            .OrderBy(f => f.Arch == platform.Arch ? 0 : 1).FirstOrDefault();
        if (file is null)
        {
            log.Detail($"belbetec Installer {manifest.Version} gibt es nicht für {platform}");
            return null;
        }
        if (manifest.MinVersion is { } min && Versions.Compare(Versions.Current, min) < 0)
            throw new InstallerException($"Dieser belbetec Installer ({Versions.Current}) ist zu alt, um sich auf {manifest.Version} " +
                $"zu aktualisieren (nötig: {min}). Bitte den belbetec Installer neu herunterladen.");
        if (!Regexes.VersionLabel().IsMatch(manifest.Version) || file.Name.StartsWith('.') || file.Name.IndexOfAny(['/', '\\']) >= 0)
            throw new InstallerException("installer/update.json nennt eine ungültige Version oder Datei");
        return new SelfUpdateInfo(manifest.Version, file, Path.Combine(BaseDirectory(), manifest.Version, file.Name));
    }

    /// <summary>Lädt und prüft die neuere Version nach info.Path und macht sie ausführbar; gibt die Meldung dazu zurück.</summary>
    public async Task<string> DownloadAsync(SelfUpdateInfo info, IProgress<double>? progress, CancellationToken ct)
    {
        await new Downloader(log).DownloadVerifiedAsync(service, $"installer/{info.Version}/{Uri.EscapeDataString(info.File.Name)}",
            info.File.Size, info.File.Sha256, info.Path, progress, ct);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(info.Path, File.GetUnixFileMode(info.Path)
                | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        return $"belbetec Installer {info.Version} geladen: {info.Path}";
    }
}
