/*
 * Supplies System.Text.Json metadata and direct writers for slide show items and lists, template
 * list entries and files, and brush data, as one part of a partial serializer context. Each public
 * property looks up the type's JsonTypeInfo through the context's Options on first use and caches
 * it in a backing field. Each Create_ method builds that info from an object creator, a
 * property-metadata initializer and a serialize handler, then records this context as the
 * originating resolver. The serialize handlers write objects straight to a Utf8JsonWriter and call
 * one another for nested types: a SlideShowList passes its items to the list writer, and a
 * TemplateListFile passes its entries on, each of which can in turn write a DataSourceConfig.
 */
using System;
using System.Text.Json;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using SelreNia.Models;
using SelreNia.Views;

namespace SelreNia
{
    internal partial class AppJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds one metadata entry per SlideShowItem property, in the order FilePath, FileName,
        /// Hours, Minutes, Seconds, Transition, Duration. Each getter and setter casts the boxed
        /// object to SlideShowItem, so passing an object of any other type throws
        /// InvalidCastException. Converter, IgnoreCondition and NumberHandling are left null, so no
        /// per-property override is applied.
        /// </summary>
        private static JsonPropertyInfo[] SlideShowItemPropInit(JsonSerializerOptions options)
        {
            // Duration is the only entry in this array with a null Setter, so it is written out,
            // but reading JSON never assigns it, whatever value the input holds.
            var properties = new JsonPropertyInfo[]
            {
                JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::SelreNia.Models.SlideShowItem),
                    Converter = null,
                    Getter = static obj => ((global::SelreNia.Models.SlideShowItem)obj).FilePath,
                    Setter = static (obj, value) => ((global::SelreNia.Models.SlideShowItem)obj).FilePath = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "FilePath",
                    JsonPropertyName = null,
                }),

                JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::SelreNia.Models.SlideShowItem),
                    Converter = null,
                    Getter = static obj => ((global::SelreNia.Models.SlideShowItem)obj).FileName,
                    Setter = static (obj, value) => ((global::SelreNia.Models.SlideShowItem)obj).FileName = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "FileName",
                    JsonPropertyName = null,
                }),

                JsonMetadataServices.CreatePropertyInfo<int>(options, new JsonPropertyInfoValues<int>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::SelreNia.Models.SlideShowItem),
                    Converter = null,
                    Getter = static obj => ((global::SelreNia.Models.SlideShowItem)obj).Hours,
                    Setter = static (obj, value) => ((global::SelreNia.Models.SlideShowItem)obj).Hours = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Hours",
                    JsonPropertyName = null,
                }),

                JsonMetadataServices.CreatePropertyInfo<int>(options, new JsonPropertyInfoValues<int>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::SelreNia.Models.SlideShowItem),
                    Converter = null,
                    Getter = static obj => ((global::SelreNia.Models.SlideShowItem)obj).Minutes,
                    Setter = static (obj, value) => ((global::SelreNia.Models.SlideShowItem)obj).Minutes = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Minutes",
                    JsonPropertyName = null,
                }),

                JsonMetadataServices.CreatePropertyInfo<int>(options, new JsonPropertyInfoValues<int>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::SelreNia.Models.SlideShowItem),
                    Converter = null,
                    Getter = static obj => ((global::SelreNia.Models.SlideShowItem)obj).Seconds,
                    Setter = static (obj, value) => ((global::SelreNia.Models.SlideShowItem)obj).Seconds = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Seconds",
                    JsonPropertyName = null,
                }),

                JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::SelreNia.Models.SlideShowItem),
                    Converter = null,
                    Getter = static obj => ((global::SelreNia.Models.SlideShowItem)obj).Transition,
                    Setter = static (obj, value) => ((global::SelreNia.Models.SlideShowItem)obj).Transition = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Transition",
                    JsonPropertyName = null,
                }),

                JsonMetadataServices.CreatePropertyInfo<TimeSpan>(options, new JsonPropertyInfoValues<TimeSpan>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::SelreNia.Models.SlideShowItem),
                    Converter = null,
                    Getter = static obj => ((global::SelreNia.Models.SlideShowItem)obj).Duration,
                    Setter = null,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Duration",
                    JsonPropertyName = null,
                }),
            };

            return properties;
        }

        /// <summary>
        /// Writes a SlideShowItem as one JSON object without going through reflection, with members
        /// in the same order as the metadata. String members are skipped when null, while the int
        /// members and Duration are always written. For example, an item with FilePath null,
        /// FileName set, Hours 0, Minutes 0 and Seconds 5 yields an object with no FilePath member,
        /// a FileName string, Hours 0, Minutes 0, Seconds 5 and a Duration value.
        /// </summary>
        private void SlideShowItemSerializeHandler(Utf8JsonWriter writer, global::SelreNia.Models.SlideShowItem? value)
        {
            // A null item becomes a JSON null literal, not an empty object, so a null slot in a
            // list stays visible as null in the output.
            if (value == null)
            {
                writer.WriteNullValue();
                // Returning here matters, because falling through would write an object right
                // after the null token, a second value the writer cannot legally place there.
                return;
            }

            writer.WriteStartObject();

            {
                // Reading the property once into a local lets the null check and the write see the
                // same value, even if the getter computes it on each access.
                var __value_FilePath = value.FilePath;
                if (__value_FilePath != null)
                {
                    writer.WriteString(PropName_FilePath, __value_FilePath);
                }
            }

            {
                var __value_FileName = value.FileName;
                if (__value_FileName != null)
                {
                    writer.WriteString(PropName_FileName, __value_FileName);
                }
            }

            // Ints have no null state, so Hours, Minutes and Seconds are written unconditionally,
            // including zero and negative values, exactly as stored.
            writer.WriteNumber(PropName_Hours, value.Hours);
            writer.WriteNumber(PropName_Minutes, value.Minutes);
            writer.WriteNumber(PropName_Seconds, value.Seconds);

            {
                // Transition follows the same rule as the path and name: a null value drops the
                // member entirely and does not write a JSON null.
                var __value_Transition = value.Transition;
                if (__value_Transition != null)
                {
                    writer.WriteString(PropName_Transition, __value_Transition);
                }
            }

            // The writer has no dedicated method for a TimeSpan, so the name is written first and
            // the value then goes through JsonSerializer with the context's TimeSpan type info,
            // which fills the pending member.
            writer.WritePropertyName(PropName_Duration);
            JsonSerializer.Serialize(writer, value.Duration, TimeSpan);

            // Closes the object opened above. Every path that got past the null check reaches this
            // line, so the start and end tokens stay paired.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Returns the cached JsonTypeInfo for SlideShowList, filling the backing field from
        /// Options.GetTypeInfo on first access. The cast to the generic form throws if the resolver
        /// hands back a different type info, and later calls skip the lookup.
        /// </summary>
        public JsonTypeInfo<global::SelreNia.Models.SlideShowList> SlideShowList
            => _SlideShowList ??= (JsonTypeInfo<global::SelreNia.Models.SlideShowList>)Options.GetTypeInfo(typeof(global::SelreNia.Models.SlideShowList));

        /// <summary>
        /// Builds SlideShowList metadata for the given options. If the runtime-converter helper
        /// returns false, an object info is assembled from a parameterless creator, the property
        /// initializer and the direct writer. If it returns true, the info it produced is used
        /// unchanged, and in both cases this context is recorded as the originating resolver.
        /// </summary>
        private JsonTypeInfo<global::SelreNia.Models.SlideShowList> Create_SlideShowList(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SelreNia.Models.SlideShowList>(options, out JsonTypeInfo<global::SelreNia.Models.SlideShowList> jsonTypeInfo))
            {
                // The initializer lambda ignores its argument and captures options instead, so the
                // property metadata is built against the same options as the type info itself.
                var objectInfo = new JsonObjectInfoValues<global::SelreNia.Models.SlideShowList>
                {
                    ObjectCreator = static () => new global::SelreNia.Models.SlideShowList(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => SlideShowListPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = SlideShowListSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::SelreNia.Models.SlideShowList>(options, objectInfo);
                // A null NumberHandling adds no type-level override, so number handling falls back
                // to whatever the options specify.
                jsonTypeInfo.NumberHandling = null;
            }
            // Set after the branch so that the info returned by the helper is also tagged with
            // this context, not just the info built here.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the two SlideShowList properties: Items, a List of SlideShowItem whose
        /// elements are read using SlideShowItem metadata, and Loop, a bool.
        /// </summary>
        private static JsonPropertyInfo[] SlideShowListPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[]
            {
                JsonMetadataServices.CreatePropertyInfo<List<SelreNia.Models.SlideShowItem>>(options, new JsonPropertyInfoValues<List<SelreNia.Models.SlideShowItem>>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(SelreNia.Models.SlideShowList),
                    Converter = null,
                    Getter = static obj => ((SelreNia.Models.SlideShowList)obj).Items,
                    Setter = static (obj, value) => ((SelreNia.Models.SlideShowList)obj).Items = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Items",
                    JsonPropertyName = null,
                }),

                JsonMetadataServices.CreatePropertyInfo<bool>(options, new JsonPropertyInfoValues<bool>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(SelreNia.Models.SlideShowList),
                    Converter = null,
                    Getter = static obj => ((SelreNia.Models.SlideShowList)obj).Loop,
                    Setter = static (obj, value) => ((SelreNia.Models.SlideShowList)obj).Loop = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Loop",
                    JsonPropertyName = null,
                }),
            };

            return properties;
        }

        /// <summary>
        /// Writes a SlideShowList object. Items appears only when the list reference is non-null,
        /// and an empty but non-null list is still handed to the list writer. Loop is always
        /// written.
        /// </summary>
        private void SlideShowListSerializeHandler(Utf8JsonWriter writer, global::SelreNia.Models.SlideShowList? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            {
                var __value_Items = value.Items;
                if (__value_Items != null)
                {
                    // The property name goes out first so that whatever the list handler writes
                    // becomes the value of that member.
                    writer.WritePropertyName(PropName_Items);
                    ListSlideShowItemSerializeHandler(writer, __value_Items);
                }
            }

            // Loop is a bool with no null state, so false is emitted explicitly rather than left
            // out.
            writer.WriteBoolean(PropName_Loop, value.Loop);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Builds TemplateListEntry metadata in the same way as Create_SlideShowList. It uses the
        /// helper's info when the helper returns true, and otherwise a parameterless creator,
        /// TemplateListEntryPropInit and the direct writer.
        /// </summary>
        private JsonTypeInfo<global::SelreNia.Models.TemplateListEntry> Create_TemplateListEntry(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SelreNia.Models.TemplateListEntry>(options, out JsonTypeInfo<global::SelreNia.Models.TemplateListEntry> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::SelreNia.Models.TemplateListEntry>
                {
                    ObjectCreator = static () => new global::SelreNia.Models.TemplateListEntry(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => TemplateListEntryPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = TemplateListEntrySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::SelreNia.Models.TemplateListEntry>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the three TemplateListEntry properties: TemplatePath as a string, DataSource
        /// as a nested DataSourceConfig object, and ExcelRow as an int, with getters and setters
        /// casting to TemplateListEntry.
        /// </summary>
        private static JsonPropertyInfo[] TemplateListEntryPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[]
            {
                JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(SelreNia.Models.TemplateListEntry),
                    Converter = null,
                    Getter = static obj => ((SelreNia.Models.TemplateListEntry)obj).TemplatePath,
                    Setter = static (obj, value) => ((SelreNia.Models.TemplateListEntry)obj).TemplatePath = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "TemplatePath",
                    JsonPropertyName = null,
                }),

                JsonMetadataServices.CreatePropertyInfo<SelreNia.Models.DataSourceConfig>(options, new JsonPropertyInfoValues<SelreNia.Models.DataSourceConfig>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(SelreNia.Models.TemplateListEntry),
                    Converter = null,
                    Getter = static obj => ((SelreNia.Models.TemplateListEntry)obj).DataSource,
                    Setter = static (obj, value) => ((SelreNia.Models.TemplateListEntry)obj).DataSource = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "DataSource",
                    JsonPropertyName = null,
                }),

                JsonMetadataServices.CreatePropertyInfo<int>(options, new JsonPropertyInfoValues<int>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(SelreNia.Models.TemplateListEntry),
                    Converter = null,
                    Getter = static obj => ((SelreNia.Models.TemplateListEntry)obj).ExcelRow,
                    Setter = static (obj, value) => ((SelreNia.Models.TemplateListEntry)obj).ExcelRow = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "ExcelRow",
                    JsonPropertyName = null,
                }),
            };

            return properties;
        }

        /// <summary>
        /// Writes a TemplateListEntry. A null TemplatePath or a null DataSource drops that member,
        /// but ExcelRow is always present. For example, an entry with TemplatePath and DataSource
        /// null and ExcelRow 3 becomes an object whose only member is ExcelRow with value 3.
        /// </summary>
        private void TemplateListEntrySerializeHandler(Utf8JsonWriter writer, global::SelreNia.Models.TemplateListEntry? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            {
                var __value_TemplatePath = value.TemplatePath;
                if (__value_TemplatePath != null)
                {
                    writer.WriteString(PropName_TemplatePath, __value_TemplatePath);
                }
            }

            // The property pattern tests for null and binds the value in a single read. The
            // non-null config is then written under its name by the DataSourceConfig writer.
            if (value.DataSource is { } __value_DataSource)
            {
                writer.WritePropertyName(PropName_DataSource);
                DataSourceConfigSerializeHandler(writer, __value_DataSource);
            }

            writer.WriteNumber(PropName_ExcelRow, value.ExcelRow);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Returns the cached JsonTypeInfo for TemplateListFile, resolving it through
        /// Options.GetTypeInfo on first access only.
        /// </summary>
        public JsonTypeInfo<global::SelreNia.Models.TemplateListFile> TemplateListFile
            => _TemplateListFile ??= (JsonTypeInfo<global::SelreNia.Models.TemplateListFile>)Options.GetTypeInfo(typeof(global::SelreNia.Models.TemplateListFile));

        /// <summary>
        /// Builds TemplateListFile metadata following the same helper check and fallback
        /// construction as the other Create_ methods, and tags the result with this context.
        /// </summary>
        private JsonTypeInfo<global::SelreNia.Models.TemplateListFile> Create_TemplateListFile(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SelreNia.Models.TemplateListFile>(options, out JsonTypeInfo<global::SelreNia.Models.TemplateListFile> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::SelreNia.Models.TemplateListFile>
                {
                    // Deserialization creates each TemplateListFile through this parameterless
                    // creator, since no parameterized constructor is registered.
                    ObjectCreator = static () => new global::SelreNia.Models.TemplateListFile(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => TemplateListFilePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = TemplateListFileSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::SelreNia.Models.TemplateListFile>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// TemplateListFile has a single Entries property, a List of TemplateListEntry, so each
        /// element is read with TemplateListEntry metadata.
        /// </summary>
        private static JsonPropertyInfo[] TemplateListFilePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[]
            {
                JsonMetadataServices.CreatePropertyInfo<List<SelreNia.Models.TemplateListEntry>>(options, new JsonPropertyInfoValues<List<SelreNia.Models.TemplateListEntry>>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(SelreNia.Models.TemplateListFile),
                    Converter = null,
                    Getter = static obj => ((SelreNia.Models.TemplateListFile)obj).Entries,
                    Setter = static (obj, value) => ((SelreNia.Models.TemplateListFile)obj).Entries = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Entries",
                    JsonPropertyName = null,
                }),
            };

            return properties;
        }

        /// <summary>
        /// Writes a TemplateListFile. A file whose Entries is null comes out as an empty object,
        /// while a non-null list, even with zero entries, is passed to the list writer under the
        /// Entries name.
        /// </summary>
        private void TemplateListFileSerializeHandler(Utf8JsonWriter writer, global::SelreNia.Models.TemplateListFile? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            {
                var __value_Entries = value.Entries;
                if (__value_Entries != null)
                {
                    writer.WritePropertyName(PropName_Entries);
                    ListTemplateListEntrySerializeHandler(writer, __value_Entries);
                }
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// BrushData lives in the Views namespace, but it is cached and resolved the same way as
        /// the model types, through Options.GetTypeInfo on first access.
        /// </summary>
        public JsonTypeInfo<global::SelreNia.Views.BrushData> BrushData
            => _BrushData ??= (JsonTypeInfo<global::SelreNia.Views.BrushData>)Options.GetTypeInfo(typeof(global::SelreNia.Views.BrushData));

        /// <summary>
        /// Builds BrushData metadata with BrushDataPropInit and BrushDataSerializeHandler, applying
        /// the same runtime-converter check first. Whichever branch runs, the returned info is
        /// tagged with this context.
        /// </summary>
        private JsonTypeInfo<global::SelreNia.Views.BrushData> Create_BrushData(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SelreNia.Views.BrushData>(options, out JsonTypeInfo<global::SelreNia.Views.BrushData> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::SelreNia.Views.BrushData>
                {
                    // Deserialization creates each BrushData through this parameterless creator,
                    // as no parameterized constructor creator is supplied.
                    ObjectCreator = static () => new global::SelreNia.Views.BrushData(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => BrushDataPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = BrushDataSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::SelreNia.Views.BrushData>(options, objectInfo);
                // As with the other types, a null NumberHandling leaves number handling for
                // BrushData to the options.
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
