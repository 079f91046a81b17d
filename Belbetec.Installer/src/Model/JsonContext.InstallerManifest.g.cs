#pragma warning disable CS9113 // Parameter is unread.

namespace Belbetec.Installer.Model;

using System;
using System.Reflection;
using global::System.Collections.Generic;
using global::System.Text.Json;
using global::System.Text.Json.Serialization;
using global::System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;

public sealed partial class JsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    public JsonTypeInfo<global::Belbetec.Installer.Model.InstallerManifest> InstallerManifest
    {
        // The type info is resolved through Options on first access and cached in the field. Later
        // reads return the same instance without another lookup.
        get => _InstallerManifest ??= (JsonTypeInfo<global::Belbetec.Installer.Model.InstallerManifest>)Options.GetTypeInfo(typeof(global::Belbetec.Installer.Model.InstallerManifest));
    }

    /// <summary>
    /// Same construction as Create_InstallerManifest, applied to OfferView. It uses
    /// OfferViewPropInit for reading and OfferViewSerializeHandler for writing.
    /// </summary>
    private JsonTypeInfo<global::Belbetec.Installer.Model.OfferView> Create_OfferView(JsonSerializerOptions options) { JsonTypeInfo<global::Belbetec.Installer.Model.OfferView> objectInfo; if (!TryGetTypeInfoForRuntimeCustomConverter<global::Belbetec.Installer.Model.OfferView>(options, out objectInfo)) { objectInfo = JsonMetadataServices.CreateObjectInfo<global::Belbetec.Installer.Model.OfferView>(options, new JsonObjectInfoValues<global::Belbetec.Installer.Model.OfferView> { ObjectCreator = static () => new global::Belbetec.Installer.Model.OfferView(), ObjectWithParameterizedConstructorCreator = null, PropertyMetadataInitializer = _ => OfferViewPropInit(options), ConstructorParameterMetadataInitializer = null, ConstructorAttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.OfferView).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, global::System.Type.EmptyTypes, modifiers: null), SerializeHandler = OfferViewSerializeHandler, }); objectInfo.NumberHandling = default; } objectInfo.OriginatingResolver = this; return objectInfo; }

    private JsonTypeInfo<global::Belbetec.Installer.Model.InstallerManifest> Create_InstallerManifest(JsonSerializerOptions options)
    {
        // If the options carry a custom converter for InstallerManifest, that converter's type
        // info is used instead. The generated metadata and fast-path writer are then bypassed.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Belbetec.Installer.Model.InstallerManifest>(options, out JsonTypeInfo<global::Belbetec.Installer.Model.InstallerManifest> objectInfo))
        {
            objectInfo = JsonMetadataServices.CreateObjectInfo<global::Belbetec.Installer.Model.InstallerManifest>(options, new JsonObjectInfoValues<global::Belbetec.Installer.Model.InstallerManifest>
            {
                // Deserialization needs a parameterless constructor. The parameterized-constructor
                // hooks are null, so values arrive only through the property setters.
                ObjectCreator = static () => new global::Belbetec.Installer.Model.InstallerManifest(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => InstallerManifestPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.InstallerManifest).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                SerializeHandler = InstallerManifestSerializeHandler
            });
            // Number handling is reset only on the generated path. A custom converter keeps its
            // own setting.
            objectInfo.NumberHandling = default;
        }

        // This is set on both paths so the type info records this context as its source, including
        // when it came from a custom converter.
        objectInfo.OriginatingResolver = this;
        return objectInfo;
    }

    private static JsonPropertyInfo[] ExtraFilePropInit(JsonSerializerOptions options)
    {
        // The length must equal the number of property entries filled in below. Adding a property
        // means growing this array too.
        var properties = new JsonPropertyInfo[4];

        // JSON names are German ("datei", "groesse", "ziel") while the C# names are English. The
        // JSON side is the file format and must stay as it is.
        var info0 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Belbetec.Installer.Model.ExtraFile),
            Converter = null,
            Getter = static obj => ((global::Belbetec.Installer.Model.ExtraFile)obj).File,
            Setter = static (obj, value) => ((global::Belbetec.Installer.Model.ExtraFile)obj).File = value!,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "File",
            JsonPropertyName = "datei",
            AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.ExtraFile).GetProperty("File", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null),
        };

        // The property info is built from the values above. Getter, setter and names must all
        // refer to the same property, or reads and writes go to the wrong member.
        properties[0] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info0);
        // Marking the getter and setter as non-nullable lets the serializer reject null for
        // "datei" when nullable annotations are respected in the options. Without that option
        // these flags have no effect.
        properties[0].IsGetNullable = false;
        // With nullable annotations respected, a JSON null for this key fails deserialization
        // instead of being stored.
        properties[0].IsSetNullable = false;

        var info1 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Belbetec.Installer.Model.ExtraFile),
            Converter = null,
            Getter = static obj => ((global::Belbetec.Installer.Model.ExtraFile)obj).Sha256,
            Setter = static (obj, value) => ((global::Belbetec.Installer.Model.ExtraFile)obj).Sha256 = value!,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Sha256",
            JsonPropertyName = "sha256",
            AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.ExtraFile).GetProperty("Sha256", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null),
        };

        properties[1] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        // Size uses default number handling, so a quoted number such as "1024" is rejected. A
        // value outside the long range also fails deserialization.
        var info2 = new JsonPropertyInfoValues<long>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Belbetec.Installer.Model.ExtraFile),
            Converter = null,
            Getter = static obj => ((global::Belbetec.Installer.Model.ExtraFile)obj).Size,
            Setter = static (obj, value) => ((global::Belbetec.Installer.Model.ExtraFile)obj).Size = value!,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Size",
            JsonPropertyName = "groesse",
            AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.ExtraFile).GetProperty("Size", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(long), global::System.Type.EmptyTypes, null),
        };

        // No nullability flags are set, because a long cannot be null.
        properties[2] = JsonMetadataServices.CreatePropertyInfo<long>(options, info2);

        // The key "ziel" maps to Target. Renaming the JSON name breaks reading of every existing
        // file that uses the old key.
        var info3 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Belbetec.Installer.Model.ExtraFile),
            Converter = null,
            Getter = static obj => ((global::Belbetec.Installer.Model.ExtraFile)obj).Target,
            Setter = static (obj, value) => ((global::Belbetec.Installer.Model.ExtraFile)obj).Target = value!,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Target",
            JsonPropertyName = "ziel",
            AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.ExtraFile).GetProperty("Target", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null),
        };

        properties[3] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info3);
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;

        return properties;
    }

    private static JsonPropertyInfo[] InstallerManifestPropInit(JsonSerializerOptions options)
    {
        // Nine entries, matching the nine keys the manifest writer can emit.
        var properties = new JsonPropertyInfo[9];

        // Schema uses default number handling, so it is read only from a JSON number and never
        // from a string.
        var info0 = new JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Belbetec.Installer.Model.InstallerManifest),
            Converter = null,
            Getter = static obj => ((global::Belbetec.Installer.Model.InstallerManifest)obj).Schema,
            Setter = static (obj, value) => ((global::Belbetec.Installer.Model.InstallerManifest)obj).Schema = value!,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Schema",
            JsonPropertyName = "schema",
            AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.InstallerManifest).GetProperty("Schema", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(int), global::System.Type.EmptyTypes, null),
        };

        // Schema is an int, so it needs no nullability flags.
        properties[0] = JsonMetadataServices.CreatePropertyInfo<int>(options, info0);

        var info1 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Belbetec.Installer.Model.InstallerManifest),
            Converter = null,
            Getter = static obj => ((global::Belbetec.Installer.Model.InstallerManifest)obj).Product,
            Setter = static (obj, value) => ((global::Belbetec.Installer.Model.InstallerManifest)obj).Product = value!,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Product",
            JsonPropertyName = "produkt",
            AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.InstallerManifest).GetProperty("Product", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null),
        };

        properties[1] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info1);
        // Product, Version, Name and Packages are marked non-nullable. Description, DescriptionEn,
        // Website and MinInstaller are not, so only those four accept an explicit null when
        // annotations are enforced.
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        var info2 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Belbetec.Installer.Model.InstallerManifest),
            Converter = null,
            Getter = static obj => ((global::Belbetec.Installer.Model.InstallerManifest)obj).Version,
            Setter = static (obj, value) => ((global::Belbetec.Installer.Model.InstallerManifest)obj).Version = value!,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Version",
            JsonPropertyName = "version",
            AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.InstallerManifest).GetProperty("Version", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null),
        };

        properties[2] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;

        var info3 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Belbetec.Installer.Model.InstallerManifest),
            Converter = null,
            Getter = static obj => ((global::Belbetec.Installer.Model.InstallerManifest)obj).Name,
            Setter = static (obj, value) => ((global::Belbetec.Installer.Model.InstallerManifest)obj).Name = value!,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Name",
            JsonPropertyName = "name",
            AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.InstallerManifest).GetProperty("Name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null),
        };

        properties[3] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info3);
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;

        var info4 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Belbetec.Installer.Model.InstallerManifest),
            Converter = null,
            Getter = static obj => ((global::Belbetec.Installer.Model.InstallerManifest)obj).Description,
            Setter = static (obj, value) => ((global::Belbetec.Installer.Model.InstallerManifest)obj).Description = value!,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Description",
            JsonPropertyName = "beschreibung",
            AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.InstallerManifest).GetProperty("Description", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null),
        };

        // No nullability flags are set here, so a JSON null for "beschreibung" is accepted and
        // stored as null.
        properties[4] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info4);

        // "beschreibung_en" is a separate key from "beschreibung". Both are optional on write and
        // are left out when null.
        var info5 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Belbetec.Installer.Model.InstallerManifest),
            Converter = null,
            Getter = static obj => ((global::Belbetec.Installer.Model.InstallerManifest)obj).DescriptionEn,
            Setter = static (obj, value) => ((global::Belbetec.Installer.Model.InstallerManifest)obj).DescriptionEn = value!,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "DescriptionEn",
            JsonPropertyName = "beschreibung_en",
            AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.InstallerManifest).GetProperty("DescriptionEn", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null),
        };

        properties[5] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info5);

        var info6 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Belbetec.Installer.Model.InstallerManifest),
            Converter = null,
            Getter = static obj => ((global::Belbetec.Installer.Model.InstallerManifest)obj).Website,
            Setter = static (obj, value) => ((global::Belbetec.Installer.Model.InstallerManifest)obj).Website = value!,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Website",
            JsonPropertyName = "website",
            AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.InstallerManifest).GetProperty("Website", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null),
        };

        properties[6] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info6);

        // MinInstaller is kept as a string. No version parsing or comparison happens at this
        // layer.
        var info7 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Belbetec.Installer.Model.InstallerManifest),
            Converter = null,
            Getter = static obj => ((global::Belbetec.Installer.Model.InstallerManifest)obj).MinInstaller,
            Setter = static (obj, value) => ((global::Belbetec.Installer.Model.InstallerManifest)obj).MinInstaller = value!,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "MinInstaller",
            JsonPropertyName = "min_installer",
            AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.InstallerManifest).GetProperty("MinInstaller", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), global::System.Type.EmptyTypes, null),
        };

        properties[7] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info7);

        // Packages is a List of Package. Its elements are read and written through the Package
        // metadata and ListPackageSerializeHandler, not here.
        var info8 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.Package>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Belbetec.Installer.Model.InstallerManifest),
            Converter = null,
            Getter = static obj => ((global::Belbetec.Installer.Model.InstallerManifest)obj).Packages,
            Setter = static (obj, value) => ((global::Belbetec.Installer.Model.InstallerManifest)obj).Packages = value!,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Packages",
            JsonPropertyName = "pakete",
            AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Model.InstallerManifest).GetProperty("Packages", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.List<global::Belbetec.Installer.Model.Package>), global::System.Type.EmptyTypes, null),
        };

        properties[8] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.Package>>(options, info8);
        // Non-nullable here means "pakete": null is rejected when annotations are enforced. A
        // missing key leaves whatever the constructor assigned.
        properties[8].IsGetNullable = false;
        properties[8].IsSetNullable = false;

        return properties;
    }

    /// <summary>
    /// Fast-path writer for ExtraFile. Its key order matches ExtraFilePropInit, and keeping them
    /// aligned keeps written and read files consistent.
    /// </summary>
    private void ExtraFileSerializeHandler(Utf8JsonWriter writer, global::Belbetec.Installer.Model.ExtraFile? value)
    {
        // A null ExtraFile becomes a JSON null and not an empty object.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        var valueFile = value.File;
        // A null file name leaves out "datei" rather than writing null. The same applies to
        // "sha256" and "ziel" below.
        if (valueFile != null)
        {
            writer.WriteString(PropName_datei, valueFile);
        }

        var valueSha256 = value.Sha256;
        if (valueSha256 != null)
        {
            writer.WriteString(PropName_sha256, valueSha256);
        }

        // Size is a long and is always written, even when it is 0. The three string keys around it
        // may be missing when their values are null.
        writer.WriteNumber(PropName_groesse, value.Size);

        var valueTarget = value.Target;
        if (valueTarget != null)
        {
            writer.WriteString(PropName_ziel, valueTarget);
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// Fast-path writer for the manifest. Keys are emitted in the same order as the entries in
    /// InstallerManifestPropInit; reading goes through that metadata instead, so a property added
    /// or renamed in one place and not the other makes writing and reading disagree.
    /// </summary>
    private void InstallerManifestSerializeHandler(Utf8JsonWriter writer, global::Belbetec.Installer.Model.InstallerManifest? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        // Schema is an int and is always written, even when it is 0, so a manifest written here
        // always carries a "schema" key.
        writer.WriteNumber(PropName_schema, value.Schema);

        // Each string property is written only when it is non-null. A null value leaves the key
        // out entirely rather than writing "key": null, so readers must treat a missing key and a
        // null value the same way.
        var valueProduct = value.Product;
        if (valueProduct != null)
        {
            writer.WriteString(PropName_produkt, valueProduct);
        }

        var valueVersion = value.Version;
        if (valueVersion != null)
        {
            writer.WriteString(PropName_version, valueVersion);
        }

        var valueName = value.Name;
        if (valueName != null)
        {
            writer.WriteString(PropName_name, valueName);
        }

        var valueDescription = value.Description;
        if (valueDescription != null)
        {
            writer.WriteString(PropName_beschreibung, valueDescription);
        }

        var valueDescriptionEn = value.DescriptionEn;
        if (valueDescriptionEn != null)
        {
            writer.WriteString(PropName_beschreibung_en, valueDescriptionEn);
        }

        var valueWebsite = value.Website;
        if (valueWebsite != null)
        {
            writer.WriteString(PropName_website, valueWebsite);
        }

        var valueMinInstaller = value.MinInstaller;
        if (valueMinInstaller != null)
        {
            writer.WriteString(PropName_min_installer, valueMinInstaller);
        }

        // A null package list drops the "pakete" key, while an empty list is written as []. These
        // two cases stay distinct in the output.
        var valuePackages = value.Packages;
        if (valuePackages != null)
        {
            // The property name has to be written before the nested handler runs, because
            // ListPackageSerializeHandler writes only the array value and no key.
            writer.WritePropertyName(PropName_pakete);
            ListPackageSerializeHandler(writer, valuePackages);
        }

        writer.WriteEndObject();
    }
}
