#pragma warning disable CS0618

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Belbetec.Installer.Model
{
    public sealed partial class JsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds metadata for the three SetupState members in a fixed order: Version, Executable,
        /// Created. The JsonPropertyName values ("version", "programm", "eingerichtet") are the
        /// keys in saved files, so changing them makes existing saved state unreadable.
        /// </summary>
        private static JsonPropertyInfo[] SetupStatePropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[3];
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Belbetec.Installer.Setup.SetupState),
                Converter = null,
                Getter = static obj => ((global::Belbetec.Installer.Setup.SetupState)obj).Version,
                Setter = static (obj, value) => ((global::Belbetec.Installer.Setup.SetupState)obj).Version = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Version",
                JsonPropertyName = "version",
                AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Setup.SetupState).GetProperty("Version", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            });
            // Marking getter and setter as non-nullable lets the serializer reject a JSON null for
            // Version when nullable annotations are respected, while the serialize handler still
            // omits a null value instead of writing it.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Belbetec.Installer.Setup.SetupState),
                Converter = null,
                Getter = static obj => ((global::Belbetec.Installer.Setup.SetupState)obj).Executable,
                Setter = static (obj, value) => ((global::Belbetec.Installer.Setup.SetupState)obj).Executable = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Executable",
                JsonPropertyName = "programm",
                AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Setup.SetupState).GetProperty("Executable", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            });
            // Same nullability rule as Version: a JSON null for "programm" is not accepted as a
            // value when nullable annotations are enforced.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            // Created uses DateTimeOffset metadata, so its text form on disk is the serializer's
            // ISO 8601 representation including the offset.
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Belbetec.Installer.Setup.SetupState),
                Converter = null,
                Getter = static obj => ((global::Belbetec.Installer.Setup.SetupState)obj).Created,
                Setter = static (obj, value) => ((global::Belbetec.Installer.Setup.SetupState)obj).Created = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Created",
                JsonPropertyName = "eingerichtet",
                AttributeProviderFactory = static () => typeof(global::Belbetec.Installer.Setup.SetupState).GetProperty("Created", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null)
            });
            return properties;
        }

        /// <summary>
        /// Fast path that writes SetupState directly without going through property metadata; it
        /// has to produce the same keys and null handling the metadata describes.
        /// </summary>
        private void SetupStateSerializeHandler(Utf8JsonWriter writer, global::Belbetec.Installer.Setup.SetupState? value)
        {
            // A null SetupState is written as a JSON null literal, not as an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Null strings are skipped rather than written as JSON null, so a SetupState with no
            // Version produces an object without a "version" key at all.
            string? __value_Version = value.Version;
            if (__value_Version != null)
            {
                // The PropName_ fields are pre-encoded property names; the key written here must
                // match the JsonPropertyName "version" declared in SetupStatePropInit, or the fast
                // path and the metadata path will disagree on the wire format.
                writer.WriteString(PropName_version, __value_Version);
            }

            string? __value_Executable = value.Executable;
            if (__value_Executable != null)
            {
                // The JSON key is "programm", not "Executable"; renaming either the key here or
                // the JsonPropertyName in the metadata alone breaks reading of files written by
                // the other path.
                writer.WriteString(PropName_programm, __value_Executable);
            }

            // Created is a DateTimeOffset value type, so it has no null check and is always
            // written, unlike Version and Executable.
            writer.WriteString(PropName_eingerichtet, value.Created);
            // Every WriteStartObject needs its matching WriteEndObject; an early return after the
            // start would leave the writer in an invalid state.
            writer.WriteEndObject();
        }

        public JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> DictionaryStringString
        {
            // Lazily resolved and cached on first access; a race only results in the same lookup
            // running twice, because Options returns the same metadata for a given type.
            get => _DictionaryStringString ?? (_DictionaryStringString = (JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, string>)));
        }
        private JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> Create_DictionaryStringString(JsonSerializerOptions options)
        {
            // A converter registered at runtime for this type takes precedence, and then the
            // generated dictionary metadata below is skipped entirely.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, string>>(options, out JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, string>> objectInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, string>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, string>(),
                    SerializeHandler = DictionaryStringStringSerializeHandler
                };
                // Keys and values are both strings, so no number handling applies to this
                // dictionary.
                jsonTypeInfo = JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, string>, string, string>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            // Set on both paths so the metadata records this context as its resolver, whether it
            // came from a custom converter or was built here.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes each pair as a string property in enumeration order; duplicate keys cannot occur
        /// because the source is a Dictionary.
        /// </summary>
        private void DictionaryStringStringSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, string>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            foreach (global::System.Collections.Generic.KeyValuePair<string, string> element in value)
            {
                // A null value is written as a JSON null through WriteString; an empty dictionary
                // yields "{}".
                writer.WriteString(element.Key, element.Value);
            }

            writer.WriteEndObject();
        }

        public JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.CatalogEntry>> ListCatalogEntry
        {
            get => _ListCatalogEntry ?? (_ListCatalogEntry = (JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.CatalogEntry>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::Belbetec.Installer.Model.CatalogEntry>)));
        }
        private JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.CatalogEntry>> Create_ListCatalogEntry(JsonSerializerOptions options)
        {
            // Every list factory below follows the same pattern: a runtime custom converter wins,
            // otherwise List metadata is built with a parameterless creator and the element
            // handler.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.CatalogEntry>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.CatalogEntry>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.CatalogEntry>> objectInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.CatalogEntry>>
                {
                    // Deserialization fills a fresh empty list; it never reuses an existing
                    // instance.
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::Belbetec.Installer.Model.CatalogEntry>(),
                    SerializeHandler = ListCatalogEntrySerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.CatalogEntry>, global::Belbetec.Installer.Model.CatalogEntry>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Elements are written by index in list order; a null list becomes JSON null and an empty
        /// list becomes "[]".
        /// </summary>
        private void ListCatalogEntrySerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::Belbetec.Installer.Model.CatalogEntry>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                // A null element goes to CatalogEntrySerializeHandler, which decides how it is
                // written.
                CatalogEntrySerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }
        /// <summary>
        /// This list has no public cached accessor here; it is reached only through the resolver,
        /// for example as a nested member of another type.
        /// </summary>
        private JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.CatalogPlatform>> Create_ListCatalogPlatform(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.CatalogPlatform>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.CatalogPlatform>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.CatalogPlatform>> objectInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.CatalogPlatform>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::Belbetec.Installer.Model.CatalogPlatform>(),
                    SerializeHandler = ListCatalogPlatformSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.CatalogPlatform>, global::Belbetec.Installer.Model.CatalogPlatform>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ListCatalogPlatformSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::Belbetec.Installer.Model.CatalogPlatform>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                CatalogPlatformSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }
        /// <summary>
        /// Reached only through the resolver, like the platform list.
        /// </summary>
        private JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ExtraFile>> Create_ListExtraFile(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ExtraFile>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ExtraFile>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ExtraFile>> objectInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ExtraFile>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ExtraFile>(),
                    SerializeHandler = ListExtraFileSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ExtraFile>, global::Belbetec.Installer.Model.ExtraFile>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ListExtraFileSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ExtraFile>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                ExtraFileSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        public JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.OfferView>> ListOfferView
        {
            get => _ListOfferView ?? (_ListOfferView = (JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.OfferView>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::Belbetec.Installer.Model.OfferView>)));
        }
        private JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.OfferView>> Create_ListOfferView(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.OfferView>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.OfferView>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.OfferView>> objectInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.OfferView>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::Belbetec.Installer.Model.OfferView>(),
                    SerializeHandler = ListOfferViewSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.OfferView>, global::Belbetec.Installer.Model.OfferView>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ListOfferViewSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::Belbetec.Installer.Model.OfferView>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                OfferViewSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }
        /// <summary>
        /// Reached only through the resolver.
        /// </summary>
        private JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.Package>> Create_ListPackage(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.Package>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.Package>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.Package>> objectInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.Package>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::Belbetec.Installer.Model.Package>(),
                    SerializeHandler = ListPackageSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.Package>, global::Belbetec.Installer.Model.Package>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ListPackageSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::Belbetec.Installer.Model.Package>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                PackageSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        public JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ProjectSummary>> ListProjectSummary
        {
            get => _ListProjectSummary ?? (_ListProjectSummary = (JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ProjectSummary>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ProjectSummary>)));
        }
        private JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ProjectSummary>> Create_ListProjectSummary(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ProjectSummary>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ProjectSummary>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ProjectSummary>> objectInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ProjectSummary>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ProjectSummary>(),
                    SerializeHandler = ListProjectSummarySerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ProjectSummary>, global::Belbetec.Installer.Model.ProjectSummary>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ListProjectSummarySerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ProjectSummary>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                ProjectSummarySerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }
        /// <summary>
        /// Reached only through the resolver.
        /// </summary>
        private JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.Prompt>> Create_ListPrompt(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.Prompt>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.Prompt>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.Prompt>> objectInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.Prompt>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::Belbetec.Installer.Model.Prompt>(),
                    SerializeHandler = ListPromptSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.Prompt>, global::Belbetec.Installer.Model.Prompt>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ListPromptSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::Belbetec.Installer.Model.Prompt>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                PromptSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }
        /// <summary>
        /// Reached only through the resolver.
        /// </summary>
        private JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ReleaseFile>> Create_ListReleaseFile(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ReleaseFile>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ReleaseFile>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ReleaseFile>> objectInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ReleaseFile>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ReleaseFile>(),
                    SerializeHandler = ListReleaseFileSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ReleaseFile>, global::Belbetec.Installer.Model.ReleaseFile>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ListReleaseFileSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ReleaseFile>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                ReleaseFileSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }
        /// <summary>
        /// Reached only through the resolver.
        /// </summary>
        private JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ReleaseInfo>> Create_ListReleaseInfo(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ReleaseInfo>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ReleaseInfo>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ReleaseInfo>> objectInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ReleaseInfo>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ReleaseInfo>(),
                    SerializeHandler = ListReleaseInfoSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ReleaseInfo>, global::Belbetec.Installer.Model.ReleaseInfo>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ListReleaseInfoSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::Belbetec.Installer.Model.ReleaseInfo>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                ReleaseInfoSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }
        /// <summary>
        /// Reached only through the resolver; steps are serialized in list order, so the order in
        /// the JSON matches the order in the list.
        /// </summary>
        private JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.SetupStep>> Create_ListSetupStep(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.SetupStep>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.SetupStep>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.SetupStep>> objectInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.SetupStep>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::Belbetec.Installer.Model.SetupStep>(),
                    SerializeHandler = ListSetupStepSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::Belbetec.Installer.Model.SetupStep>, global::Belbetec.Installer.Model.SetupStep>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ListSetupStepSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::Belbetec.Installer.Model.SetupStep>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                SetupStepSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }
    }
}
#pragma warning restore CS0618
