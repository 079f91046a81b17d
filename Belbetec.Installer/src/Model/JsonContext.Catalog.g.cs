using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Belbetec.Installer.Service;
using Belbetec.Installer.Setup;

namespace Belbetec.Installer.Model;

// Source-generated System.Text.Json context: the options here apply to every type listed below, so
// JSON names are matched case-sensitively, comments in input make reading fail, output is
// indented, and null members are left out when writing.
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
[global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNameCaseInsensitive = false, ReadCommentHandling = global::System.Text.Json.JsonCommentHandling.Disallow, WriteIndented = true, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Belbetec.Installer.Model.InstallerManifest))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.Dictionary<string, string>))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::Belbetec.Installer.Service.ProjectSummary>))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::Belbetec.Installer.Model.CatalogEntry>))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Belbetec.Installer.Service.ProjectDetail))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Belbetec.Installer.Model.ReleaseInfo))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::Belbetec.Installer.Service.OfferView>))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::Belbetec.Installer.Service.StatusView>))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::Belbetec.Installer.Service.VersionView>))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Belbetec.Installer.Service.ResultView))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Belbetec.Installer.Service.UpdateManifest))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Belbetec.Installer.Setup.SetupState))]
public sealed partial class JsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    // Each cache field holds the type info for one root type and starts null; it is filled the
    // first time that type is asked for, and the same instance is handed out after that.
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Belbetec.Installer.Model.InstallerManifest>? _InstallerManifest;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Belbetec.Installer.Service.ProjectDetail>? _ProjectDetail;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Belbetec.Installer.Model.ReleaseInfo>? _ReleaseInfo;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Belbetec.Installer.Service.ResultView>? _ResultView;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Belbetec.Installer.Service.UpdateManifest>? _UpdateManifest;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Belbetec.Installer.Setup.SetupState>? _SetupState;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>>? _DictionaryStringString;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.CatalogEntry>>? _ListCatalogEntry;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Service.OfferView>>? _ListOfferView;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Service.ProjectSummary>>? _ListProjectSummary;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Service.StatusView>>? _ListStatusView;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Service.VersionView>>? _ListVersionView;
    // Nullable DateTimeOffset and long are cached here too because members of the listed types use
    // them, not because they are roots themselves.
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?>? _NullableDateTimeOffset;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?>? _NullableInt64;

    // Uses a converter registered at runtime in the options when one exists for bool, and falls
    // back to the built-in boolean converter only when none does.
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
        }

        // Marking this context as the originating resolver ties the type info to it, so handing it
        // to options that resolve through another context is rejected.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    // Builds metadata for CatalogEntry: new instances come from the public parameterless
    // constructor, and properties are set one by one after creation rather than through a
    // constructor.
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Belbetec.Installer.Model.CatalogEntry> Create_CatalogEntry(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter the caller registers in the options takes priority; in that case the object
        // metadata and the fast serialize handler below are never built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Belbetec.Installer.Model.CatalogEntry>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Belbetec.Installer.Model.CatalogEntry> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Belbetec.Installer.Model.CatalogEntry> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Belbetec.Installer.Model.CatalogEntry>
            {
                // Reading needs CatalogEntry to keep a parameterless constructor; changing it to
                // require arguments breaks deserialization until this context is regenerated.
                ObjectCreator = () => new global::Belbetec.Installer.Model.CatalogEntry(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => CatalogEntryPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.CatalogEntry).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Default, null, [], null),
                SerializeHandler = CatalogEntrySerializeHandler,
            };

            // NumberHandling stays null so the setting from the options governs every numeric
            // member of this type.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    // The array order fixes the order members are read against and matches the order the serialize
    // handler writes them. Adding, renaming or reordering a property on CatalogEntry means
    // regenerating this context, or the two drift apart.
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CatalogEntryPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

        // The C# name is Project but the JSON name is "projekt"; payloads use the JSON names, so
        // renaming the C# property alone does not change the wire format.
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Belbetec.Installer.Model.CatalogEntry),
            Converter = null,
            Getter = static obj => ((global::Belbetec.Installer.Model.CatalogEntry)obj).Project!,
            Setter = static (obj, value) => ((global::Belbetec.Installer.Model.CatalogEntry)obj).Project = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Project",
            JsonPropertyName = "projekt",
            AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.CatalogEntry).GetProperty("Project", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Default, null, typeof(string), [], null),
        };
        // Project, Version and Platforms are marked non-nullable, so with nullable-annotation
        // checking turned on in the options a JSON null for them makes reading fail; Name,
        // DisplayName and Icon are left nullable and accept null.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Belbetec.Installer.Model.CatalogEntry),
            Converter = null,
            Getter = static obj => ((global::Belbetec.Installer.Model.CatalogEntry)obj).Version!,
            Setter = static (obj, value) => ((global::Belbetec.Installer.Model.CatalogEntry)obj).Version = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Version",
            JsonPropertyName = "version",
            AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.CatalogEntry).GetProperty("Version", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Default, null, typeof(string), [], null),
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        // Unlike Project and Version, the getter here has no null-forgiving operator, which
        // matches Name being left nullable below.
        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Belbetec.Installer.Model.CatalogEntry),
            Converter = null,
            Getter = static obj => ((global::Belbetec.Installer.Model.CatalogEntry)obj).Name,
            Setter = static (obj, value) => ((global::Belbetec.Installer.Model.CatalogEntry)obj).Name = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Name",
            JsonPropertyName = "name",
            AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.CatalogEntry).GetProperty("Name", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Default, null, typeof(string), [], null),
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

        // The C# name DisplayName is written as "anzeigename" in JSON.
        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Belbetec.Installer.Model.CatalogEntry),
            Converter = null,
            Getter = static obj => ((global::Belbetec.Installer.Model.CatalogEntry)obj).DisplayName,
            Setter = static (obj, value) => ((global::Belbetec.Installer.Model.CatalogEntry)obj).DisplayName = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "DisplayName",
            JsonPropertyName = "anzeigename",
            AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.CatalogEntry).GetProperty("DisplayName", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Default, null, typeof(string), [], null),
        };
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Belbetec.Installer.Model.CatalogEntry),
            Converter = null,
            Getter = static obj => ((global::Belbetec.Installer.Model.CatalogEntry)obj).Icon,
            Setter = static (obj, value) => ((global::Belbetec.Installer.Model.CatalogEntry)obj).Icon = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Icon",
            JsonPropertyName = "icon",
            AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.CatalogEntry).GetProperty("Icon", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Default, null, typeof(string), [], null),
        };
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);

        // Platforms is a nested list of CatalogPlatform objects under the JSON name "plattformen";
        // each element uses the CatalogPlatform metadata further down.
        var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.CatalogPlatform>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Belbetec.Installer.Model.CatalogEntry),
            Converter = null,
            Getter = static obj => ((global::Belbetec.Installer.Model.CatalogEntry)obj).Platforms!,
            Setter = static (obj, value) => ((global::Belbetec.Installer.Model.CatalogEntry)obj).Platforms = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Platforms",
            JsonPropertyName = "plattformen",
            AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.CatalogEntry).GetProperty("Platforms", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Default, null, typeof(global::System.Collections.Generic.List<global::Belbetec.Installer.Model.CatalogPlatform>), [], null),
        };
        properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.CatalogPlatform>>(options, info5);
        properties[5].IsGetNullable = false;
        properties[5].IsSetNullable = false;

        return properties;
    }

    // This fast path writes straight to the writer without walking the metadata. Null members are
    // skipped, following the WhenWritingNull option, so an entry with only Project and Name set
    // comes out as an object with just "projekt" and "name".
    private void CatalogEntrySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Belbetec.Installer.Model.CatalogEntry? value)
    {
        // A null entry, for example a null element inside a list, is written as the JSON literal
        // null, not as an empty object.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        // Members are written in the same fixed order as the property array, so output is stable
        // between runs for the same input.
        writer.WriteStartObject();

        // Each member is read once into a local, so a getter with side effects is not run twice.
        string? valueProject = value.Project;
        if (valueProject != null)
        {
            writer.WriteString(PropName_projekt, valueProject);
        }

        string? valueVersion = value.Version;
        if (valueVersion != null)
        {
            writer.WriteString(PropName_version, valueVersion);
        }

        string? valueName = value.Name;
        if (valueName != null)
        {
            writer.WriteString(PropName_name, valueName);
        }

        string? valueDisplayName = value.DisplayName;
        if (valueDisplayName != null)
        {
            writer.WriteString(PropName_anzeigename, valueDisplayName);
        }

        string? valueIcon = value.Icon;
        if (valueIcon != null)
        {
            writer.WriteString(PropName_icon, valueIcon);
        }

        // When Platforms is null the "plattformen" key is left out entirely; an empty list is
        // still written as [].
        global::System.Collections.Generic.List<global::Belbetec.Installer.Model.CatalogPlatform>? valuePlatforms = value.Platforms;
        if (valuePlatforms != null)
        {
            // The property name has to be written before the list handler runs, because that
            // handler writes only the array value.
            writer.WritePropertyName(PropName_plattformen);
            ListCatalogPlatformSerializeHandler(writer, valuePlatforms);
        }

        writer.WriteEndObject();
    }

    // Same pattern as CatalogEntry: a runtime converter from the options wins, otherwise the
    // metadata and the fast handler are built from the parameterless constructor.
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Belbetec.Installer.Model.CatalogPlatform> Create_CatalogPlatform(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Belbetec.Installer.Model.CatalogPlatform>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Belbetec.Installer.Model.CatalogPlatform> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Belbetec.Installer.Model.CatalogPlatform> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Belbetec.Installer.Model.CatalogPlatform>
            {
                ObjectCreator = () => new global::Belbetec.Installer.Model.CatalogPlatform(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => CatalogPlatformPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.CatalogPlatform).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Default, null, [], null),
                SerializeHandler = CatalogPlatformSerializeHandler,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    // Three members in a fixed order, which the serialize handler repeats: Os as "os", Arch as
    // "arch" and Type as "typ". All three are marked non-nullable.
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CatalogPlatformPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Belbetec.Installer.Model.CatalogPlatform),
            Converter = null,
            Getter = static obj => ((global::Belbetec.Installer.Model.CatalogPlatform)obj).Os!,
            Setter = static (obj, value) => ((global::Belbetec.Installer.Model.CatalogPlatform)obj).Os = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Os",
            JsonPropertyName = "os",
            AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.CatalogPlatform).GetProperty("Os", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Default, null, typeof(string), [], null),
        };
        // With nullable checking on, a JSON null for os, arch or typ makes reading fail; without
        // it the null is stored as it is.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Belbetec.Installer.Model.CatalogPlatform),
            Converter = null,
            Getter = static obj => ((global::Belbetec.Installer.Model.CatalogPlatform)obj).Arch!,
            Setter = static (obj, value) => ((global::Belbetec.Installer.Model.CatalogPlatform)obj).Arch = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Arch",
            JsonPropertyName = "arch",
            AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.CatalogPlatform).GetProperty("Arch", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Default, null, typeof(string), [], null),
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Belbetec.Installer.Model.CatalogPlatform),
            Converter = null,
            Getter = static obj => ((global::Belbetec.Installer.Model.CatalogPlatform)obj).Type!,
            Setter = static (obj, value) => ((global::Belbetec.Installer.Model.CatalogPlatform)obj).Type = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "Type",
            JsonPropertyName = "typ",
            AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.CatalogPlatform).GetProperty("Type", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Default, null, typeof(string), [], null),
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;

        return properties;
    }

    // Null platform entries are written as null; null members are skipped, so a platform with only
    // Os set becomes an object with just "os".
    private void CatalogPlatformSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Belbetec.Installer.Model.CatalogPlatform? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        string? valueOs = value.Os;
        if (valueOs != null)
        {
            writer.WriteString(PropName_os, valueOs);
        }

        string? valueArch = value.Arch;
        if (valueArch != null)
        {
            writer.WriteString(PropName_arch, valueArch);
        }

        string? valueType = value.Type;
        if (valueType != null)
        {
            writer.WriteString(PropName_typ, valueType);
        }

        writer.WriteEndObject();
    }

    // Built the same way as the other object types: a runtime converter from the options takes
    // precedence, otherwise the parameterless constructor and the generated handler are used.
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Belbetec.Installer.Model.ClaudePluginInfo> Create_ClaudePluginInfo(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Belbetec.Installer.Model.ClaudePluginInfo>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Belbetec.Installer.Model.ClaudePluginInfo> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Belbetec.Installer.Model.ClaudePluginInfo> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Belbetec.Installer.Model.ClaudePluginInfo>
            {
                ObjectCreator = () => new global::Belbetec.Installer.Model.ClaudePluginInfo(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => ClaudePluginInfoPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.ClaudePluginInfo).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Default, null, [], null),
                SerializeHandler = ClaudePluginInfoSerializeHandler,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        // Set on both paths, including when a runtime converter supplied the type info, so every
        // type info handed out from here is tied to this context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
