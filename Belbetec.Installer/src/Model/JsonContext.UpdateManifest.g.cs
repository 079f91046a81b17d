#pragma warning disable CS0162, CS0219, CS1591, SA1200, SA1300, SA1507, SA1649

namespace Belbetec.Installer.Model
{
    public sealed partial class JsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Belbetec.Installer.Service.UpdateManifest> UpdateManifest
        {
            get => _UpdateManifest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Belbetec.Installer.Service.UpdateManifest>)Options.GetTypeInfo(typeof(global::Belbetec.Installer.Service.UpdateManifest));
        }

        private void VersionViewSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Belbetec.Installer.Model.VersionView? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string? __value_Version = value.Version;
            if (__value_Version != default)
            {
                writer.WriteString(PropName_version, __value_Version);
            }

            global::System.Nullable<global::System.DateTimeOffset> __value_Published = value.Published;
            if (__value_Published.HasValue)
            {
                writer.WritePropertyName(PropName_veroeffentlicht);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_Published, NullableDateTimeOffset);
            }

            writer.WriteBoolean(PropName_latest, value.Latest);

            writer.WriteEndObject();
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Belbetec.Installer.Service.UpdateFile> Create_UpdateFile(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Belbetec.Installer.Service.UpdateFile>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Belbetec.Installer.Service.UpdateFile> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Belbetec.Installer.Service.UpdateFile> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Belbetec.Installer.Service.UpdateFile(),
                    PropertyMetadataInitializer = _ => UpdateFilePropInit(options),
                    ConstructorAttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Service.UpdateFile).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = UpdateFileSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Belbetec.Installer.Service.UpdateFile>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Nullable<global::System.Text.Json.Serialization.JsonNumberHandling>);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] UpdateFilePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Belbetec.Installer.Service.UpdateFile),
                Converter = null,
                Getter = static obj => ((global::Belbetec.Installer.Service.UpdateFile)obj).Os,
                Setter = static (obj, value) => ((global::Belbetec.Installer.Service.UpdateFile)obj).Os = value,
                IgnoreCondition = (global::System.Text.Json.Serialization.JsonIgnoreCondition?)null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = (global::System.Text.Json.Serialization.JsonNumberHandling?)null,
                PropertyName = "Os",
                JsonPropertyName = "os",
                AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Service.UpdateFile).GetProperty("Os", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Belbetec.Installer.Service.UpdateFile),
                Converter = null,
                Getter = static obj => ((global::Belbetec.Installer.Service.UpdateFile)obj).Arch,
                Setter = static (obj, value) => ((global::Belbetec.Installer.Service.UpdateFile)obj).Arch = value,
                IgnoreCondition = (global::System.Text.Json.Serialization.JsonIgnoreCondition?)null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = (global::System.Text.Json.Serialization.JsonNumberHandling?)null,
                PropertyName = "Arch",
                JsonPropertyName = "arch",
                AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Service.UpdateFile).GetProperty("Arch", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Belbetec.Installer.Service.UpdateFile),
                Converter = null,
                Getter = static obj => ((global::Belbetec.Installer.Service.UpdateFile)obj).Name,
                Setter = static (obj, value) => ((global::Belbetec.Installer.Service.UpdateFile)obj).Name = value,
                IgnoreCondition = (global::System.Text.Json.Serialization.JsonIgnoreCondition?)null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = (global::System.Text.Json.Serialization.JsonNumberHandling?)null,
                PropertyName = "Name",
                JsonPropertyName = "name",
                AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Service.UpdateFile).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Belbetec.Installer.Service.UpdateFile),
                Converter = null,
                Getter = static obj => ((global::Belbetec.Installer.Service.UpdateFile)obj).Sha256,
                Setter = static (obj, value) => ((global::Belbetec.Installer.Service.UpdateFile)obj).Sha256 = value,
                IgnoreCondition = (global::System.Text.Json.Serialization.JsonIgnoreCondition?)null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = (global::System.Text.Json.Serialization.JsonNumberHandling?)null,
                PropertyName = "Sha256",
                JsonPropertyName = "sha256",
                AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Service.UpdateFile).GetProperty("Sha256", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Belbetec.Installer.Service.UpdateFile),
                Converter = null,
                Getter = static obj => ((global::Belbetec.Installer.Service.UpdateFile)obj).Size,
                Setter = static (obj, value) => ((global::Belbetec.Installer.Service.UpdateFile)obj).Size = value,
                IgnoreCondition = (global::System.Text.Json.Serialization.JsonIgnoreCondition?)null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = (global::System.Text.Json.Serialization.JsonNumberHandling?)null,
                PropertyName = "Size",
                JsonPropertyName = "size",
                AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Service.UpdateFile).GetProperty("Size", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info4);
            return properties;
        }

        private void UpdateFileSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Belbetec.Installer.Service.UpdateFile? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string? __value_Os = value.Os;
            if (__value_Os != default)
            {
                writer.WriteString(PropName_os, __value_Os);
            }

            string? __value_Arch = value.Arch;
            if (__value_Arch != default)
            {
                writer.WriteString(PropName_arch, __value_Arch);
            }

            string? __value_Name = value.Name;
            if (__value_Name != default)
            {
                writer.WriteString(PropName_name, __value_Name);
            }

            string? __value_Sha256 = value.Sha256;
            if (__value_Sha256 != default)
            {
                writer.WriteString(PropName_sha256, __value_Sha256);
            }

            writer.WriteNumber(PropName_size, value.Size);

            writer.WriteEndObject();
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Belbetec.Installer.Service.UpdateManifest> Create_UpdateManifest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Belbetec.Installer.Service.UpdateManifest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Belbetec.Installer.Service.UpdateManifest> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Belbetec.Installer.Service.UpdateManifest> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Belbetec.Installer.Service.UpdateManifest(),
                    PropertyMetadataInitializer = _ => UpdateManifestPropInit(options),
                    ConstructorAttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Service.UpdateManifest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = UpdateManifestSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Belbetec.Installer.Service.UpdateManifest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Nullable<global::System.Text.Json.Serialization.JsonNumberHandling>);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] UpdateManifestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Belbetec.Installer.Service.UpdateManifest),
                Converter = null,
                Getter = static obj => ((global::Belbetec.Installer.Service.UpdateManifest)obj).Product,
                Setter = static (obj, value) => ((global::Belbetec.Installer.Service.UpdateManifest)obj).Product = value,
                IgnoreCondition = (global::System.Text.Json.Serialization.JsonIgnoreCondition?)null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = (global::System.Text.Json.Serialization.JsonNumberHandling?)null,
                PropertyName = "Product",
                JsonPropertyName = "product",
                AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Service.UpdateManifest).GetProperty("Product", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Belbetec.Installer.Service.UpdateManifest),
                Converter = null,
                Getter = static obj => ((global::Belbetec.Installer.Service.UpdateManifest)obj).Version,
                Setter = static (obj, value) => ((global::Belbetec.Installer.Service.UpdateManifest)obj).Version = value,
                IgnoreCondition = (global::System.Text.Json.Serialization.JsonIgnoreCondition?)null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = (global::System.Text.Json.Serialization.JsonNumberHandling?)null,
                PropertyName = "Version",
                JsonPropertyName = "version",
                AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Service.UpdateManifest).GetProperty("Version", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Belbetec.Installer.Service.UpdateManifest),
                Converter = null,
                Getter = static obj => ((global::Belbetec.Installer.Service.UpdateManifest)obj).MinVersion,
                Setter = static (obj, value) => ((global::Belbetec.Installer.Service.UpdateManifest)obj).MinVersion = value,
                IgnoreCondition = (global::System.Text.Json.Serialization.JsonIgnoreCondition?)null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = (global::System.Text.Json.Serialization.JsonNumberHandling?)null,
                PropertyName = "MinVersion",
                JsonPropertyName = "min_version",
                AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Service.UpdateManifest).GetProperty("MinVersion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Belbetec.Installer.Service.UpdateManifest),
                Converter = null,
                Getter = static obj => ((global::Belbetec.Installer.Service.UpdateManifest)obj).Date,
                Setter = static (obj, value) => ((global::Belbetec.Installer.Service.UpdateManifest)obj).Date = value,
                IgnoreCondition = (global::System.Text.Json.Serialization.JsonIgnoreCondition?)null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = (global::System.Text.Json.Serialization.JsonNumberHandling?)null,
                PropertyName = "Date",
                JsonPropertyName = "date",
                AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Service.UpdateManifest).GetProperty("Date", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Belbetec.Installer.Service.UpdateFile>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Belbetec.Installer.Service.UpdateManifest),
                Converter = null,
                Getter = static obj => ((global::Belbetec.Installer.Service.UpdateManifest)obj).Files,
                Setter = static (obj, value) => ((global::Belbetec.Installer.Service.UpdateManifest)obj).Files = value,
                IgnoreCondition = (global::System.Text.Json.Serialization.JsonIgnoreCondition?)null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = (global::System.Text.Json.Serialization.JsonNumberHandling?)null,
                PropertyName = "Files",
                JsonPropertyName = "files",
                AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Service.UpdateManifest).GetProperty("Files", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.List<global::Belbetec.Installer.Service.UpdateFile>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Service.UpdateFile>>(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;
            return properties;
        }

        private void UpdateManifestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Belbetec.Installer.Service.UpdateManifest? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string? __value_Product = value.Product;
            if (__value_Product != default)
            {
                writer.WriteString(PropName_product, __value_Product);
            }

            string? __value_Version = value.Version;
            if (__value_Version != default)
            {
                writer.WriteString(PropName_version, __value_Version);
            }

            string? __value_MinVersion = value.MinVersion;
            if (__value_MinVersion != default)
            {
                writer.WriteString(PropName_min_version, __value_MinVersion);
            }

            string? __value_Date = value.Date;
            if (__value_Date != default)
            {
                writer.WriteString(PropName_date, __value_Date);
            }

            global::System.Collections.Generic.List<global::Belbetec.Installer.Service.UpdateFile>? __value_Files = value.Files;
            if (__value_Files != default)
            {
                writer.WritePropertyName(PropName_files);
                ListUpdateFileSerializeHandler(writer, __value_Files);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Belbetec.Installer.Setup.SetupState> SetupState
        {
            get => _SetupState ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Belbetec.Installer.Setup.SetupState>)Options.GetTypeInfo(typeof(global::Belbetec.Installer.Setup.SetupState));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Belbetec.Installer.Setup.SetupState> Create_SetupState(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Belbetec.Installer.Setup.SetupState>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Belbetec.Installer.Setup.SetupState> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Belbetec.Installer.Setup.SetupState> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Belbetec.Installer.Setup.SetupState(),
                    PropertyMetadataInitializer = _ => SetupStatePropInit(options),
                    ConstructorAttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Setup.SetupState).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = SetupStateSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Belbetec.Installer.Setup.SetupState>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Nullable<global::System.Text.Json.Serialization.JsonNumberHandling>);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162, CS0219, CS1591, SA1200, SA1300, SA1507, SA1649
