using System.Text.Json.Serialization;

namespace Belbetec.Installer.Setup;

/// <summary>
/// GEMEINSAMER Vertrag Installer ↔ Projekt: wann und mit welcher Version eingerichtet wurde.
/// </summary>
public sealed class SetupState
{
    /// <summary>
    /// The JSON names are shared with the project, so renaming them breaks existing records.
    /// </summary>
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    /// <summary>
    /// Left as the default value when the field is missing.
    /// </summary>
    [JsonPropertyName("eingerichtet")] public DateTimeOffset Created { get; set; }
    [JsonPropertyName("programm")] public string Executable { get; set; } = "";
}
