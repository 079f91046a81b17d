using System.Text.Json.Serialization;

namespace Belbetec.Installer.Model;

/// <summary>
/// Wie sich bestimmen lässt, ob und in welcher Version ein Programm schon da ist.
/// </summary>
public sealed class Detection
{
    /// <summary>
    /// Empty when missing; the other properties are all optional and only some apply to a given
    /// Kind.
    /// </summary>
    [JsonPropertyName("art")]
    public string Kind { get; set; } = "";

    [JsonPropertyName("schluessel")]
    public string? RegistryKey { get; set; }

    [JsonPropertyName("wert")]
    public string? RegistryValue { get; set; }

    [JsonPropertyName("anzeigename")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("befehl")]
    public List<string>? Command { get; set; }

    [JsonPropertyName("pfad")]
    public string? Path { get; set; }

    /// <summary>
    /// Optional list for "im_pfad"; null when the catalog omits it.
    /// </summary>
    [JsonPropertyName("im_pfad")]
    public List<string>? InPath { get; set; }

    /// <summary>
    /// Separate optional list from InPath, read from "im_pfad_update"; null when absent.
    /// </summary>
    [JsonPropertyName("im_pfad_update")]
    public List<string>? InPathUpdate { get; set; }
}
