using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belbetec.Installer.Model;

[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = false,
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
[JsonSerializable(typeof(Belbetec.Installer.Service.UpdateManifest))]
[JsonSerializable(typeof(Belbetec.Installer.Setup.SetupState))]
public sealed partial class JsonContext : JsonSerializerContext
{
}
