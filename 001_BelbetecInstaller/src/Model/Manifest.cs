using System.Text.Json.Serialization;
using System.Text.Json;
using System.Collections.Generic;

namespace Belbetec.Installer.Model
{
    /// <summary>
    /// Detection rule for an installed program; which fields matter depends on Kind, and nullable
    /// members let a manifest leave them out.
    /// </summary>
    public sealed class Detection
    {
        [JsonPropertyName("art")]
        public string Kind { get; set; } = "";

        /// <summary>
        /// Defaults to an empty string, so a missing key reads as "" rather than null and is still
        /// written out.
        /// </summary>
        [JsonPropertyName("schluessel")]
        public string? RegistryKey { get; set; } = "";

        [JsonPropertyName("wert")]
        public string? RegistryValue { get; set; } = "";

        /// <summary>
        /// No default: when absent it stays null and is omitted on write (WhenWritingNull).
        /// </summary>
        [JsonPropertyName("anzeigename")]
        public string? DisplayName { get; set; }

        [JsonPropertyName("befehl")]
        public List<string>? Command { get; set; } = new();

        [JsonPropertyName("pfad")]
        public string? Path { get; set; }

        [JsonPropertyName("im_pfad")]
        public List<string>? InPath { get; set; } = new();

        [JsonPropertyName("im_pfad_update")]
        public List<string>? InPathUpdate { get; set; } = new();
    }

    /// <summary>
    /// No JsonPropertyName here, so the JSON keys are "From" and "To" exactly; the context matches
    /// names case-sensitively.
    /// </summary>
    public sealed class ExtraFile
    {
        public string From { get; set; } = "";
        public string To { get; set; } = "";
    }

/// <summary>
/// Plugins a bundle brings; Setup, BeforeUpdate and Remove hold the steps run at setup, before an
/// update and on removal.
/// </summary>
public sealed class ClaudePluginInfo
{
    [JsonPropertyName("marketplace")]
    public string Marketplace { get; set; } = "";
    [JsonPropertyName("plugins")]
    public List<string> Plugins { get; set; } = new();
    [JsonPropertyName("programm")]
    public string Program { get; set; } = "";
    [JsonPropertyName("einrichten")]
    public List<string>? Setup { get; set; } = new();
    /// <summary>
    /// A manifest that sets this to null serializes without the key; an omitted key keeps the empty
    /// list.
    /// </summary>
    [JsonPropertyName("vor_update")]
    public List<string>? BeforeUpdate { get; set; } = new();
    [JsonPropertyName("entfernen")]
    public List<string>? Remove { get; set; } = new();
    }

    [JsonSourceGenerationOptions(WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = false, ReadCommentHandling = JsonCommentHandling.Disallow)]
    [JsonSerializable(typeof(InstallerManifest))]
    [JsonSerializable(typeof(Dictionary<string,string>))]
    [JsonSerializable(typeof(List<ProjectSummary>))]
    [JsonSerializable(typeof(List<CatalogEntry>))]
    [JsonSerializable(typeof(ProjectDetail))]
    [JsonSerializable(typeof(ReleaseInfo))]
    [JsonSerializable(typeof(List<OfferView>))]
    [JsonSerializable(typeof(List<StatusView>))]
    [JsonSerializable(typeof(List<VersionView>))]
    [JsonSerializable(typeof(ResultView))]
    [JsonSerializable(typeof(Installer.Service.UpdateManifest))]
    [JsonSerializable(typeof(Installer.Setup.SetupState))]
    public sealed partial class JsonContext : JsonSerializerContext;
}
