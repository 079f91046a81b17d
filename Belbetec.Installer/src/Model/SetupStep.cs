using System.Text.Json.Serialization;

namespace Belbetec.Installer.Model;

/// <summary>
/// Was hinter einer Setup-Anfrage im Katalog steckt.
/// </summary>
public sealed class SetupStep
{
    /// <summary>
    /// Command as separate arguments; an empty list when "befehl" is missing.
    /// </summary>
    [JsonPropertyName("befehl")]
    public List<string> Command { get; set; } = new();

    /// <summary>
    /// Optional extra environment variables for the command; null when absent.
    /// </summary>
    [JsonPropertyName("umgebung")]
    public Dictionary<string, string>? Environment { get; set; }
}
