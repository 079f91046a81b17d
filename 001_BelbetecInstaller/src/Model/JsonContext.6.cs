using System.Collections.Generic;
using System.Text.Json.Serialization;
using Belbetec.Installer.Protocol;

namespace Belbetec.Installer.Model;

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
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = false,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    ReadCommentHandling = JsonCommentHandling.Disallow)]
public sealed partial class JsonContext : JsonSerializerContext { }
