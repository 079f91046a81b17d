/*
 * Maps a catalog JSON object with German keys to a marketplace name, a plugin list, a program and
 * optional command lists, for System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace Belbetec.Installer.Model;

/// <summary>
/// Marketplace und Plugins von Claude Code aus dem Katalog.
/// </summary>
public sealed class ClaudePluginInfo
{
    /// <summary>
    /// Stays null when the key is absent, whereas Plugins defaults to an empty list.
    /// </summary>
    [JsonPropertyName("einrichten")]
    public List<string>? Setup { get; set; }

    [JsonPropertyName("marketplace")]
    public string Marketplace { get; set; } = "";

    [JsonPropertyName("plugins")]
    public List<string> Plugins { get; set; } = new();

    [JsonPropertyName("programm")]
    public string Program { get; set; } = "";

    [JsonPropertyName("vor_update")]
    public List<string>? BeforeUpdate { get; set; }

    [JsonPropertyName("entfernen")]
    public List<string>? Remove { get; set; }
}
