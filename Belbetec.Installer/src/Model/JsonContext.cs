using System.Text.Json;
using System.Text.Json.Serialization;
using Belbetec.Installer.Service;
using Belbetec.Installer.Setup;

namespace Belbetec.Installer.Model;

/// <summary>
/// JSON setup, manifest and self-update, generated entirely at compile time.
/// Avoids reflection-based serialization. JSON properties are German.
/// </summary>
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = false,
    ReadCommentHandling = JsonCommentHandling.Disallow,
    WriteIndented = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(InstallerManifest))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(List<ProjectSummary>))]
[JsonSerializable(typeof(List<CatalogEntry>))]
[JsonSerializable(typeof(ProjectDetail))]
[JsonSerializable(typeof(ReleaseInfo))]
[JsonSerializable(typeof(List<OfferView>))]
[JsonSerializable(typeof(List<StatusView>))]
[JsonSerializable(typeof(List<VersionView>))]
[JsonSerializable(typeof(ResultView))]
[JsonSerializable(typeof(UpdateManifest))]
[JsonSerializable(typeof(SetupState))]
public sealed partial class JsonContext : JsonSerializerContext;
