using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Belbetec.Installer.Model;
using Belbetec.Installer.Versioning;

namespace Belbetec.Installer.Service;

/// <summary>
/// HTTP-Client des Update-Dienstes. Alle Pfade sind relativ zu <see cref="BaseUri"/>; Fehler von HTTP und Netz
/// werden zu einer InstallerException, die die Adresse nennt.
/// </summary>
public sealed class UpdateService(Uri baseUri) : IDisposable
{
    public const string DefaultSource = "https://updates.belbetec.com/";

    private const long MaxJson = 4 * 1024 * 1024;

    public Uri BaseUri { get; } = WithSlash(baseUri);

    /// <summary>Für den Downloader.</summary>
    public HttpClient Http { get; } = CreateClient();

    /// <summary><c>--quelle</c>, sonst BELBETEC_INSTALLER_QUELLE, sonst der Update-Dienst von belbetec.</summary>
    public static Uri ResolveBase(string? source)
    {
        var text = source ?? (Environment.GetEnvironmentVariable("BELBETEC_INSTALLER_QUELLE") is { Length: > 0 } setting
            ? setting : DefaultSource);
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new InstallerException($"Quelle \"{text}\" ist keine http(s)-Adresse", 2);
        return WithSlash(uri);
    }

    private static Uri WithSlash(Uri uri) =>
        uri.AbsoluteUri.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/");

    private static HttpClient CreateClient()
    {
        var http = new HttpClient();
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"belbetec-installer/{Versions.Current}");
        return http;
    }

    public static bool IsValidProject(string project) => Regexes.ProductId().IsMatch(project);

    /// <summary>Die Adresse zu einem Pfad; sie muss unter der Basisadresse bleiben.</summary>
    public Uri Resolve(string relativePath)
    {
        var uri = new Uri(BaseUri, relativePath);
        if (!BaseUri.IsBaseOf(uri))
            throw new InstallerException($"Adresse \"{relativePath}\" liegt nicht unter {BaseUri}");
        return uri;
    }

    /// <summary>katalog.json</summary>
    public async Task<List<CatalogEntry>> CatalogAsync(CancellationToken ct) =>
        Parse(await GetBytesAsync("katalog.json", MaxJson, ct), JsonContext.Default.ListCatalogEntry, "katalog.json");

    /// <summary>projekte/{projekt}.json</summary>
    public async Task<ProjectDetail> ProjectAsync(string project, CancellationToken ct)
    {
        if (!IsValidProject(project)) throw new InstallerException($"\"{project}\" ist kein gültiger Produktname", 2);
        var path = $"projekte/{project}.json";
        var bytes = await TryGetBytesAsync(path, MaxJson, ct)
            ?? throw new InstallerException($"{project} gibt es auf {BaseUri.Host} nicht", 3);
        return Parse(bytes, JsonContext.Default.ProjectDetail, path);
    }

    /// <summary>Das Symbol eines Projekts; null, wenn es keines gibt oder es nicht zu haben ist.</summary>
    public async Task<byte[]?> IconAsync(string project, string? icon, CancellationToken ct)
    {
        if (icon is null || !IsValidProject(project) || icon.StartsWith('.') || icon.IndexOfAny(['/', '\\']) >= 0)
            return null;
        try { return await TryGetBytesAsync($"projekte/{project}/{Uri.EscapeDataString(icon)}", 1024 * 1024, ct); }
        catch (InstallerException) { return null; }
    }

    public async Task<byte[]> GetBytesAsync(string path, long maxBytes, CancellationToken ct) =>
        await TryGetBytesAsync(path, maxBytes, ct)
        ?? throw new InstallerException($"{Resolve(path)} gibt es nicht (HTTP 404)");

    /// <summary>Höchstens <paramref name="maxBytes"/> Bytes; null bei 404.</summary>
    public async Task<byte[]?> TryGetBytesAsync(string path, long maxBytes, CancellationToken ct)
    {
        var uri = Resolve(path);
        try
        {
            using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            if (response.StatusCode == HttpStatusCode.NotFound) return null;
            if (!response.IsSuccessStatusCode)
                throw new InstallerException($"Update-Dienst antwortet auf {uri} mit HTTP {(int)response.StatusCode}");
            var tooLarge = $"Antwort von {uri} ist größer als {maxBytes} Bytes";
            if (response.Content.Headers.ContentLength > maxBytes) throw new InstallerException(tooLarge);
            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            var body = new MemoryStream();
            var buffer = new byte[81920];
            int n;
            while ((n = await stream.ReadAsync(buffer, ct)) > 0)
            {
                if (body.Length + n > maxBytes) throw new InstallerException(tooLarge);
                body.Write(buffer, 0, n);
            }
            return body.ToArray();
        }
        catch (Exception ex) when (IsNetworkFailure(ex, ct))
        {
            throw NetworkFailure(uri, ex);
        }
    }

    /// <summary>Fehler von HTTP und Netz, auch eine abgelaufene Wartezeit – nicht aber ein Abbruch durch <paramref name="ct"/>.</summary>
    internal static bool IsNetworkFailure(Exception ex, CancellationToken ct) =>
        ex is HttpRequestException or HttpIOException or IOException { InnerException: SocketException }
        || ex is TaskCanceledException && !ct.IsCancellationRequested;

    internal static InstallerException NetworkFailure(Uri uri, Exception ex) =>
        new(ex is TaskCanceledException
            ? $"Update-Dienst {uri} antwortet nicht (Zeitüberschreitung)"
            : $"Update-Dienst {uri} nicht erreichbar: {ex.Message}", 1, ex);

    private T Parse<T>(byte[] bytes, JsonTypeInfo<T> type, string path)
    {
        try
        {
            return JsonSerializer.Deserialize(bytes, type) ?? throw new JsonException("leer");
        }
        catch (JsonException ex)
        {
            throw new InstallerException($"{Resolve(path)} ist kein gültiges JSON: {ex.Message}", 1, ex);
        }
    }

    public void Dispose() => Http.Dispose();
}
