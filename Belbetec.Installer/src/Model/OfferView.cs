using System.Text.Json.Serialization;

namespace Belbetec.Installer.Model;

/// <summary>One offer as the interface sees it: the catalogue entry and whether this
/// installer can install it.</summary>
public sealed class OfferView
{
    /// <summary>
    /// The JSON names are the German keys the interface reads; the property names are used only in
    /// C#.
    /// </summary>
    [JsonPropertyName("produkt")] public string Product { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("beschreibung")] public string? Description { get; set; }
    [JsonPropertyName("typ")] public string? Type { get; set; }
    [JsonPropertyName("bereich")] public string? Scope { get; set; }
    /// <summary>
    /// When Installable is false, Reason holds the readable problem, such as a PackageProblem
    /// message.
    /// </summary>
    [JsonPropertyName("installierbar")] public bool Installable { get; set; }
    [JsonPropertyName("grund")] public string? Reason { get; set; }
}

/// <summary>One product as the interface sees it: what is on this machine and whether a
/// newer version is offered.</summary>
public sealed class StatusView
{
    [JsonPropertyName("produkt")] public string Product { get; set; } = "";
    [JsonPropertyName("installiert")] public bool Installed { get; set; }
    /// <summary>
    /// Null when the product is not installed.
    /// </summary>
    [JsonPropertyName("installierte_version")] public string? InstalledVersion { get; set; }
    /// <summary>True when the product is here without the installer having put it here.</summary>
    [JsonPropertyName("eigene_kopie")] public bool OutsideInstaller { get; set; }
    /// <summary>Where the product is on the disk, for display.</summary>
    [JsonPropertyName("ort")] public string? Location { get; set; }
    /// <summary>True when the product checks for and installs its own updates.</summary>
    [JsonPropertyName("aktualisiert_sich_selbst")] public bool SelfUpdating { get; set; }
    /// <summary>True when a newer version than the installed one is offered.</summary>
    [JsonPropertyName("update")] public bool UpdateAvailable { get; set; }
    /// <summary>
    /// Filled even when nothing is installed, so the interface can always show the newest version
    /// offered.
    /// </summary>
    [JsonPropertyName("neueste_version")] public string LatestVersion { get; set; } = "";
    /// <summary>The update line this installer serves this product from.</summary>
    [JsonPropertyName("kanal")] public string? Channel { get; set; }
}

/// <summary>One published version of a product, for display.</summary>
public sealed class VersionView
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("latest")] public bool Latest { get; set; }
    /// <summary>
    /// Null when the publication time is not known.
    /// </summary>
    [JsonPropertyName("veroeffentlicht")] public DateTimeOffset? Published { get; set; }
}
