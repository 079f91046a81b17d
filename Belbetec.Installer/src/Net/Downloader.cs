using System.Security.Cryptography;
using Belbetec.Installer.Service;

namespace Belbetec.Installer.Net;

/// <summary>
/// Lädt eine Datei des Update-Dienstes und prüft Größe und SHA-256 gegen das signierte Manifest.
/// Erst die geprüfte Datei kommt an ihren Platz; bei einem Fehler bleibt nichts zurück.
/// </summary>
public sealed class Downloader(Log log)
{
    /// <param name="url">relativ zur Basisadresse des Update-Dienstes, z. B. ReleaseFile.Url</param>
    /// <param name="size">Größe laut signiertem Manifest</param>
    /// <param name="sha256">SHA-256 laut signiertem Manifest</param>
    public async Task DownloadVerifiedAsync(UpdateService service, string url, long size, string sha256, string path,
        IProgress<double>? progress, CancellationToken ct)
    {
        var uri = service.Resolve(url);
        var name = Path.GetFileName(path);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var part = path + ".part";
        log.Detail($"Lade {uri}");
        try
        {
            using (var response = await service.Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                if (!response.IsSuccessStatusCode)
                    throw new InstallerException($"Update-Dienst antwortet auf {uri} mit HTTP {(int)response.StatusCode}");
                await using var input = await response.Content.ReadAsStreamAsync(ct);
                await using var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                long done = 0;
                int n;
                while ((n = await input.ReadAsync(buffer, ct)) > 0)
                {
                    done += n;
                    if (done > size) throw new VerificationException($"{name}: größer als die signierten {size} Bytes");
                    hash.AppendData(buffer, 0, n);
                    await output.WriteAsync(buffer.AsMemory(0, n), ct);
                    progress?.Report((double)done / size);
                }
                if (done != size)
                    throw new VerificationException($"{name}: {done} Bytes statt der signierten {size}");
                var actual = Convert.ToHexStringLower(hash.GetHashAndReset());
                if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
                    throw new VerificationException($"{name}: SHA-256 stimmt nicht mit dem signierten Manifest überein");
            }
            File.Move(part, path, true);
            log.Detail($"{name} geprüft ({size} Bytes, SHA-256 {sha256})");
        }
        catch (Exception ex) when (UpdateService.IsNetworkFailure(ex, ct))
        {
            throw UpdateService.NetworkFailure(uri, ex);
        }
        finally
        {
            if (File.Exists(part)) File.Delete(part);
        }
    }
}
