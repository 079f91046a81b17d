using System.Text.Json.Serialization;

namespace Belbetec.Installer.Model;

/// <summary>
/// Eine Frage an den Anwender im Katalog.
/// </summary>
public sealed class Prompt
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("titel")]
    public string Title { get; set; } = "";

    /// <summary>
    /// Englischer Titel der Frage.
    /// </summary>
    [JsonPropertyName("titel_en")]
    public string? TitleEn { get; set; }

    /// <summary>
    /// Defaults to "text" when the catalog gives no "art"; only the exact value "geheim" marks the
    /// answer as secret.
    /// </summary>
    [JsonPropertyName("art")]
    public string Kind { get; set; } = "text";

    /// <summary>
    /// Optional preset answer; null when the catalog omits "vorgabe".
    /// </summary>
    [JsonPropertyName("vorgabe")]
    public string? Default { get; set; }

    [JsonPropertyName("hinweis")]
    public string? Hint { get; set; }

    /// <summary>
    /// Englischer Hinweis.
    /// </summary>
    [JsonPropertyName("hinweis_en")]
    public string? HintEn { get; set; }

    /// <summary>
    /// Derived from Kind and excluded from JSON, so it is never read from or written to the
    /// catalog.
    /// </summary>
    [JsonIgnore]
    public bool IsSecret => Kind == "geheim";
}
