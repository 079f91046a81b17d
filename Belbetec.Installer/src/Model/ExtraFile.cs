/*
 * Describes one extra catalog file by name, target, expected byte size and SHA-256 value, read
 * from German-keyed JSON.
 */
using System.Text.Json.Serialization;

namespace Belbetec.Installer.Model;

public sealed class ExtraFile
{
    [JsonPropertyName("datei")]
    public string File { get; set; } = "";

    [JsonPropertyName("ziel")]
    public string Target { get; set; } = "";

    [JsonPropertyName("groesse")]
    public long Size { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";
}
