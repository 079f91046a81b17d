/*
 * Maps the installer's JSON manifest onto C# objects for System.Text.Json, with German JSON keys
 * bound to English property names. A manifest describes one product and holds a list of packages,
 * each for one OS, architecture and scope. Non-nullable strings default to "" and the package list
 * to an empty list, so a key missing from the JSON leaves those values rather than null. Optional
 * parts such as prompts, steps or checksums are nullable and stay null when absent.
 */
using System.Text.Json.Serialization;

namespace Belbetec.Installer.Model;

public sealed class InstallerManifest
{
    /// <summary>
    /// An absent "schema" key leaves 0, the default of int.
    /// </summary>
    [JsonPropertyName("schema")] public int Schema { get; set; }
    [JsonPropertyName("produkt")] public string Product { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    /// <summary>Kurzbeschreibung des Programms (deutsch).</summary>
    [JsonPropertyName("beschreibung")] public string? Description { get; set; }
    [JsonPropertyName("beschreibung_en")] public string? DescriptionEn { get; set; }
    [JsonPropertyName("website")] public string? Website { get; set; }
    /// <summary>Mindestversion des Installers.</summary>
    [JsonPropertyName("min_installer")] public string? MinInstaller { get; set; }
    /// <summary>
    /// Starts empty, so a manifest without "pakete" still yields an iterable list.
    /// </summary>
    [JsonPropertyName("pakete")] public List<Package> Packages { get; set; } = [];
}

public sealed class Package
{
    [JsonPropertyName("os")] public string Os { get; set; } = "";
    [JsonPropertyName("arch")] public string Arch { get; set; } = "";
    [JsonPropertyName("typ")] public string Type { get; set; } = "";
    /// <summary>"system" or "benutzer".</summary>
    [JsonPropertyName("bereich")] public string Scope { get; set; } = "";
    [JsonPropertyName("datei")] public string? File { get; set; }
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    [JsonPropertyName("groesse")] public long? Size { get; set; }
    [JsonPropertyName("parameter")] public List<string>? Arguments { get; set; }
    /// <summary>Target path: {programme|bin|dienste}/... (scope "system") or
    /// {benutzer-programme|benutzer-bin|benutzer-daten}/... (scope "benutzer").</summary>
    [JsonPropertyName("ziel")] public string? Target { get; set; }
    [JsonPropertyName("paket")] public string? PackageName { get; set; }
    [JsonPropertyName("schluessel")] public string? KeyFingerprint { get; set; }
    [JsonPropertyName("erkennung")] public Detection? Detection { get; set; }
    [JsonPropertyName("weitere_dateien")] public List<ExtraFile>? ExtraFiles { get; set; }
    [JsonPropertyName("abfragen")] public List<Prompt>? Prompts { get; set; }
    [JsonPropertyName("schritte")] public List<SetupStep>? Steps { get; set; }
    /// <summary>The product updates itself.</summary>
    [JsonPropertyName("aktualisiert_sich_selbst")] public bool SelfUpdating { get; set; }
    [JsonPropertyName("entfernen_schritte")] public List<SetupStep>? RemoveSteps { get; set; }
    [JsonPropertyName("claude_plugin")] public ClaudePluginInfo? ClaudePlugin { get; set; }
    [JsonPropertyName("laufendes_beenden")] public bool StopRunning { get; set; }

    /// <summary>
    /// Exact, case-sensitive comparison: "System", "" or "benutzer" all count as user scope.
    /// TargetPaths.Problem draws the same line, allowing only system placeholders for exactly
    /// "system". JsonIgnore keeps this derived value out of the JSON.
    /// </summary>
    [JsonIgnore] public bool IsSystemScope => Scope == "system";
}
