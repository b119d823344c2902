#pragma warning disable CS0162, CS0219, CS1591, IDE1006

namespace XView.App.Settings
{
    internal sealed partial class AppSettingsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TranslatePreferencesPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.TranslatePreferences),
                Converter = null,
                Getter = static (obj) => ((global::XView.App.Settings.TranslatePreferences)obj).Endpoint,
                Setter = static (obj, value) => ((global::XView.App.Settings.TranslatePreferences)obj).Endpoint = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Endpoint",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.TranslatePreferences).GetProperty("Endpoint", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::XView.App.Translate.TranslateSaveMode>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.TranslatePreferences),
                Converter = (global::System.Text.Json.Serialization.JsonConverter<global::XView.App.Translate.TranslateSaveMode>)ExpandConverter(typeof(global::XView.App.Translate.TranslateSaveMode), new global::XView.App.Settings.LenientEnumConverter<global::XView.App.Translate.TranslateSaveMode>(), options, true),
                Getter = static (obj) => ((global::XView.App.Settings.TranslatePreferences)obj).SaveMode,
                Setter = static (obj, value) => ((global::XView.App.Settings.TranslatePreferences)obj).SaveMode = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SaveMode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.TranslatePreferences).GetProperty("SaveMode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::XView.App.Translate.TranslateSaveMode), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            return properties;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.UpscaleDecisionAction> UpscaleDecisionAction => _UpscaleDecisionAction ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.UpscaleDecisionAction>)Options.GetTypeInfo(typeof(global::XView.App.Settings.UpscaleDecisionAction))!;

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.UpscaleDecisionAction> Create_UpscaleDecisionAction(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::XView.App.Settings.UpscaleDecisionAction>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.UpscaleDecisionAction> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::XView.App.Settings.UpscaleDecisionAction>(options, (global::System.Text.Json.Serialization.JsonConverter)global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::XView.App.Settings.UpscaleDecisionAction>(options));
            }
            
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.UpscalePreferences> UpscalePreferences => _UpscalePreferences ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.UpscalePreferences>)Options.GetTypeInfo(typeof(global::XView.App.Settings.UpscalePreferences))!;

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.UpscalePreferences> Create_UpscalePreferences(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::XView.App.Settings.UpscalePreferences>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.UpscalePreferences> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::XView.App.Settings.UpscalePreferences>
                {
                    ObjectCreator = static () => new global::XView.App.Settings.UpscalePreferences(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => UpscalePreferencesPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::XView.App.Settings.UpscalePreferences).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::XView.App.Settings.UpscalePreferences>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
