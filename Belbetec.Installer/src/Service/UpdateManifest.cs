using System.Text.Json.Serialization;

namespace Belbetec.Installer.Service;

/// <summary>installer/update.json: die neueste Version des Installers selbst, mit einer Datei je System.</summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("product")] public string Product { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    /// <summary>Ältere Installer können sich nicht mehr selbst aktualisieren und müssen neu geladen werden.</summary>
    [JsonPropertyName("min_version")] public string? MinVersion { get; set; }
    [JsonPropertyName("date")] public string? Date { get; set; }
    [JsonPropertyName("files")] public List<UpdateFile> Files { get; set; } = [];
}

/// <summary>Eine Datei des Installers, unter installer/{version}/{name}.</summary>
public sealed class UpdateFile
{
    [JsonPropertyName("os")] public string Os { get; set; } = "";
    [JsonPropertyName("arch")] public string Arch { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
}
