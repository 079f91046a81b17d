/*
 * Describes the JSON shapes exchanged with the catalog and the release service, mapping German
 * keys to English property names. A catalog entry lists its platforms, a project detail lists its
 * releases, each release lists its files, and each file may carry a service check. ResultView
 * carries the outcome of one run.
 */
using System.Text.Json.Serialization;

namespace Belbetec.Installer.Model;

/// <summary>
/// A run's outcome under German keys; Ok and RebootRequired stay false when their keys are absent.
/// </summary>
public sealed class ResultView
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }
    [JsonPropertyName("produkt")]
    public string? Product { get; set; }
    [JsonPropertyName("version")]
    public string? Version { get; set; }
    [JsonPropertyName("neustart")]
    public bool RebootRequired { get; set; }
    [JsonPropertyName("meldung")]
    public string? Message { get; set; }
    [JsonPropertyName("protokoll")]
    public string? LogFile { get; set; }
}

public sealed class ProjectSummary
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [JsonPropertyName("titel")]
    public string? Title { get; set; }
    [JsonPropertyName("latest")]
    public string? Latest { get; set; }
    [JsonPropertyName("url")]
    public string? Url { get; set; }
}

/// <summary>
/// The initializers mean a missing key leaves a string empty and Platforms an empty list, not null,
/// so callers can read them without null checks.
/// </summary>
public sealed class CatalogEntry
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [JsonPropertyName("projekt")]
    public string Project { get; set; } = "";
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";
    [JsonPropertyName("anzeigename")]
    public string? DisplayName { get; set; }
    [JsonPropertyName("icon")]
    public string? Icon { get; set; }
    [JsonPropertyName("plattformen")]
    public List<CatalogPlatform> Platforms { get; set; } = [];
}

public sealed class CatalogPlatform
{
    [JsonPropertyName("os")]
    public string Os { get; set; } = "";
    [JsonPropertyName("arch")]
    public string Arch { get; set; } = "";
    [JsonPropertyName("typ")]
    public string Type { get; set; } = "";
}

public sealed class ProjectDetail
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [JsonPropertyName("titel")]
    public string? Title { get; set; }
    [JsonPropertyName("latest")]
    public string? Latest { get; set; }
    /// <summary>
    /// An empty list when the key is missing, so iterating the releases needs no null check.
    /// </summary>
    [JsonPropertyName("versionen")]
    public List<ReleaseInfo> Versions { get; set; } = [];
}

public sealed class ReleaseInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";
    /// <summary>
    /// Stays null when the service sends no publication time.
    /// </summary>
    [JsonPropertyName("veroeffentlicht")]
    public DateTimeOffset? Published { get; set; }
    [JsonPropertyName("url")]
    public string? Url { get; set; }
    [JsonPropertyName("latest")]
    public bool Latest { get; set; }
    [JsonPropertyName("entwurf")]
    public bool Draft { get; set; }
    [JsonPropertyName("dateien")]
    public List<ReleaseFile> Files { get; set; } = [];
}

public sealed class ReleaseFile
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [JsonPropertyName("groesse")]
    public long Size { get; set; }
    [JsonPropertyName("typ")]
    public string? Type { get; set; }
    /// <summary>
    /// Left empty when the key is missing, so a file without a published hash has an empty value
    /// here rather than null.
    /// </summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";
    [JsonPropertyName("pruefung")]
    public ServiceCheck? Check { get; set; }
    [JsonPropertyName("url")]
    public string? Url { get; set; }
}

public sealed class ServiceCheck
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = "";
    [JsonPropertyName("detail")]
    public string? Detail { get; set; }
    /// <summary>
    /// Derived and never serialized. It matches the exact string "ok" only, case-sensitive, so "OK"
    /// or an empty status gives false.
    /// </summary>
    [JsonIgnore]
    public bool IsOk => Status == "ok";
}
