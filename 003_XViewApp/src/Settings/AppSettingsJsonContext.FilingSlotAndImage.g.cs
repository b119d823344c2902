#pragma warning disable CS0162

#nullable disable

#pragma warning disable CS8618 // Required member is not initialized in the constructor

#pragma warning disable IL2026

#pragma warning disable IL3050

namespace XView.App.Settings
{
    internal sealed partial class AppSettingsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] FilingPreferencesPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties =
            [
                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::XView.App.Settings.FilingSlot>>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::XView.App.Settings.FilingPreferences),
                    Converter = null,
                    Getter = static obj => ((global::XView.App.Settings.FilingPreferences)obj).Slots,
                    Setter = static (obj, value) => ((global::XView.App.Settings.FilingPreferences)obj).Slots = value,
                    IgnoreCondition = default,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Slots",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::XView.App.Settings.FilingPreferences).GetProperty("Slots", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::XView.App.Settings.FilingSlot>), global::System.Array.Empty<global::System.Type>(), null),
                }),
                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::XView.Core.Filing.BookDeleteMode>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::XView.App.Settings.FilingPreferences),
                    Converter = (global::System.Text.Json.Serialization.JsonConverter<global::XView.Core.Filing.BookDeleteMode>)ExpandConverter(typeof(global::XView.Core.Filing.BookDeleteMode), new global::XView.App.Settings.LenientEnumConverter<global::XView.Core.Filing.BookDeleteMode>(), options, true),
                    Getter = static obj => ((global::XView.App.Settings.FilingPreferences)obj).DeleteMode,
                    Setter = static (obj, value) => ((global::XView.App.Settings.FilingPreferences)obj).DeleteMode = value,
                    IgnoreCondition = default,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "DeleteMode",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::XView.App.Settings.FilingPreferences).GetProperty("DeleteMode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::XView.Core.Filing.BookDeleteMode), global::System.Array.Empty<global::System.Type>(), null),
                }),
                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::XView.App.Settings.FilingPreferences),
                    Converter = null,
                    Getter = static obj => ((global::XView.App.Settings.FilingPreferences)obj).Unknown,
                    Setter = static (obj, value) => ((global::XView.App.Settings.FilingPreferences)obj).Unknown = value,
                    IgnoreCondition = default,
                    HasJsonInclude = false,
                    IsExtensionData = true,
                    NumberHandling = default,
                    PropertyName = "Unknown",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::XView.App.Settings.FilingPreferences).GetProperty("Unknown", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>), global::System.Array.Empty<global::System.Type>(), null),
                }),
            ];

            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            return properties;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.FilingSlot> FilingSlot => _FilingSlot ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.FilingSlot>)Options.GetTypeInfo(typeof(global::XView.App.Settings.FilingSlot));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.FilingSlot> Create_FilingSlot(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::XView.App.Settings.FilingSlot>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.FilingSlot> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::XView.App.Settings.FilingSlot>
                {
                    ObjectCreator = static () => new global::XView.App.Settings.FilingSlot(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => FilingSlotPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::XView.App.Settings.FilingSlot).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] FilingSlotPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties =
            [
                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::XView.App.Settings.FilingSlot),
                    Converter = null,
                    Getter = static obj => ((global::XView.App.Settings.FilingSlot)obj).Folder,
                    Setter = static (obj, value) => ((global::XView.App.Settings.FilingSlot)obj).Folder = value,
                    IgnoreCondition = default,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Folder",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::XView.App.Settings.FilingSlot).GetProperty("Folder", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                }),
                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::XView.App.Settings.FilingSlot),
                    Converter = null,
                    Getter = static obj => ((global::XView.App.Settings.FilingSlot)obj).Label,
                    Setter = static (obj, value) => ((global::XView.App.Settings.FilingSlot)obj).Label = value,
                    IgnoreCondition = default,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Label",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::XView.App.Settings.FilingSlot).GetProperty("Label", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                }),
                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::XView.App.Settings.FilingSlot),
                    Converter = null,
                    Getter = static obj => ((global::XView.App.Settings.FilingSlot)obj).Unknown,
                    Setter = static (obj, value) => ((global::XView.App.Settings.FilingSlot)obj).Unknown = value,
                    IgnoreCondition = default,
                    HasJsonInclude = false,
                    IsExtensionData = true,
                    NumberHandling = default,
                    PropertyName = "Unknown",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::XView.App.Settings.FilingSlot).GetProperty("Unknown", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>), global::System.Array.Empty<global::System.Type>(), null),
                }),
            ];

            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            return properties;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.ImagePreferences> ImagePreferences => _ImagePreferences ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.ImagePreferences>)Options.GetTypeInfo(typeof(global::XView.App.Settings.ImagePreferences));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.ImagePreferences> Create_ImagePreferences(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::XView.App.Settings.ImagePreferences>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.ImagePreferences> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::XView.App.Settings.ImagePreferences>
                {
                    ObjectCreator = static () => new global::XView.App.Settings.ImagePreferences(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ImagePreferencesPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::XView.App.Settings.ImagePreferences).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
