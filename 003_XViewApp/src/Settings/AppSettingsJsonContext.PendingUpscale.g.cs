#pragma warning disable 472, 52, 219, 168, 162, 612
namespace XView.App.Settings
{
    internal sealed partial class AppSettingsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ImagePreferencesPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[10];
            
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::XView.Render.Filters.ImageFilterLevel>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.ImagePreferences),
                Converter = (global::System.Text.Json.Serialization.JsonConverter<global::XView.Render.Filters.ImageFilterLevel>)
                    ExpandConverter(
                        typeof(global::XView.Render.Filters.ImageFilterLevel),
                        new global::XView.App.Settings.LenientEnumConverter<global::XView.Render.Filters.ImageFilterLevel>()
                    , options, true),
                Getter = static obj => ((global::XView.App.Settings.ImagePreferences)obj).FilterLevel,
                Setter = static (obj, value) => ((global::XView.App.Settings.ImagePreferences)obj).FilterLevel = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FilterLevel",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.ImagePreferences).GetProperty("FilterLevel", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::XView.Render.Filters.ImageFilterLevel), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::XView.Render.Filters.ImageFilterLevel>(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.ImagePreferences),
                Converter = null,
                Getter = static obj => ((global::XView.App.Settings.ImagePreferences)obj).FilterAmount,
                Setter = static (obj, value) => ((global::XView.App.Settings.ImagePreferences)obj).FilterAmount = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FilterAmount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.ImagePreferences).GetProperty("FilterAmount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(float), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info1);
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.ImagePreferences),
                Converter = null,
                Getter = static obj => ((global::XView.App.Settings.ImagePreferences)obj).SoftenAmount,
                Setter = static (obj, value) => ((global::XView.App.Settings.ImagePreferences)obj).SoftenAmount = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SoftenAmount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.ImagePreferences).GetProperty("SoftenAmount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(float?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float?>(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.ImagePreferences),
                Converter = null,
                Getter = static obj => ((global::XView.App.Settings.ImagePreferences)obj).SharpenAmount,
                Setter = static (obj, value) => ((global::XView.App.Settings.ImagePreferences)obj).SharpenAmount = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SharpenAmount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.ImagePreferences).GetProperty("SharpenAmount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(float?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float?>(options, info3);
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.ImagePreferences),
                Converter = null,
                Getter = static obj => ((global::XView.App.Settings.ImagePreferences)obj).MaxSourceMegapixels,
                Setter = static (obj, value) => ((global::XView.App.Settings.ImagePreferences)obj).MaxSourceMegapixels = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxSourceMegapixels",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.ImagePreferences).GetProperty("MaxSourceMegapixels", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(float), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info4);
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::XView.Render.Backend.InterpolationQuality>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.ImagePreferences),
                Converter = (global::System.Text.Json.Serialization.JsonConverter<global::XView.Render.Backend.InterpolationQuality>)
                    ExpandConverter(
                        typeof(global::XView.Render.Backend.InterpolationQuality),
                        new global::XView.App.Settings.LenientEnumConverter<global::XView.Render.Backend.InterpolationQuality>()
                    , options, true),
                Getter = static obj => ((global::XView.App.Settings.ImagePreferences)obj).Interpolation,
                Setter = static (obj, value) => ((global::XView.App.Settings.ImagePreferences)obj).Interpolation = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Interpolation",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.ImagePreferences).GetProperty("Interpolation", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::XView.Render.Backend.InterpolationQuality), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::XView.Render.Backend.InterpolationQuality>(options, info5);
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.ImagePreferences),
                Converter = null,
                Getter = static obj => ((global::XView.App.Settings.ImagePreferences)obj).Brightness,
                Setter = static (obj, value) => ((global::XView.App.Settings.ImagePreferences)obj).Brightness = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Brightness",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.ImagePreferences).GetProperty("Brightness", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(float), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info6);
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.ImagePreferences),
                Converter = null,
                Getter = static obj => ((global::XView.App.Settings.ImagePreferences)obj).Unknown,
                Setter = static (obj, value) => ((global::XView.App.Settings.ImagePreferences)obj).Unknown = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = true,
                NumberHandling = null,
                PropertyName = "Unknown",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.ImagePreferences).GetProperty("Unknown", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>>(options, info7);
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.ImagePreferences),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EffectiveSoftenAmount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.ImagePreferences).GetProperty("EffectiveSoftenAmount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(float), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info8);
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.ImagePreferences),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EffectiveSharpenAmount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.ImagePreferences).GetProperty("EffectiveSharpenAmount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(float), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info9);
            return properties;
        }
        
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.PendingUpscaleComparison> PendingUpscaleComparison
        {
            get => _PendingUpscaleComparison ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.PendingUpscaleComparison>)Options.GetTypeInfo(typeof(global::XView.App.Settings.PendingUpscaleComparison));
        }
        
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.PendingUpscaleComparison> Create_PendingUpscaleComparison(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::XView.App.Settings.PendingUpscaleComparison>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.PendingUpscaleComparison> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::XView.App.Settings.PendingUpscaleComparison>
                {
                    ObjectCreator = static () => new global::XView.App.Settings.PendingUpscaleComparison(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => PendingUpscaleComparisonPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::XView.App.Settings.PendingUpscaleComparison).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = null
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::XView.App.Settings.PendingUpscaleComparison>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
                
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PendingUpscaleComparisonPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];
            
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.PendingUpscaleComparison),
                Converter = null,
                Getter = static obj => ((global::XView.App.Settings.PendingUpscaleComparison)obj).OriginalPath,
                Setter = static (obj, value) => ((global::XView.App.Settings.PendingUpscaleComparison)obj).OriginalPath = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OriginalPath",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.PendingUpscaleComparison).GetProperty("OriginalPath", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::XView.App.Settings.PendingUpscaleResult>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.PendingUpscaleComparison),
                Converter = null,
                Getter = static obj => ((global::XView.App.Settings.PendingUpscaleComparison)obj).Results,
                Setter = static (obj, value) => ((global::XView.App.Settings.PendingUpscaleComparison)obj).Results = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Results",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.PendingUpscaleComparison).GetProperty("Results", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<global::XView.App.Settings.PendingUpscaleResult>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::XView.App.Settings.PendingUpscaleResult>>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.PendingUpscaleComparison),
                Converter = null,
                Getter = static obj => ((global::XView.App.Settings.PendingUpscaleComparison)obj).CanReplaceOriginal,
                Setter = static (obj, value) => ((global::XView.App.Settings.PendingUpscaleComparison)obj).CanReplaceOriginal = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CanReplaceOriginal",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.PendingUpscaleComparison).GetProperty("CanReplaceOriginal", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.PendingUpscaleComparison),
                Converter = null,
                Getter = static obj => ((global::XView.App.Settings.PendingUpscaleComparison)obj).OriginalPageIndex,
                Setter = static (obj, value) => ((global::XView.App.Settings.PendingUpscaleComparison)obj).OriginalPageIndex = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OriginalPageIndex",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.PendingUpscaleComparison).GetProperty("OriginalPageIndex", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info3);
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.PendingUpscaleComparison),
                Converter = null,
                Getter = static obj => ((global::XView.App.Settings.PendingUpscaleComparison)obj).SelectedResultIndex,
                Setter = static (obj, value) => ((global::XView.App.Settings.PendingUpscaleComparison)obj).SelectedResultIndex = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SelectedResultIndex",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.PendingUpscaleComparison).GetProperty("SelectedResultIndex", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info4);
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.PendingUpscaleComparison),
                Converter = null,
                Getter = static obj => ((global::XView.App.Settings.PendingUpscaleComparison)obj).ArchiveEntryName,
                Setter = static (obj, value) => ((global::XView.App.Settings.PendingUpscaleComparison)obj).ArchiveEntryName = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ArchiveEntryName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.PendingUpscaleComparison).GetProperty("ArchiveEntryName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info5);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;
            return properties;
        }
        
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.PendingUpscaleResult> PendingUpscaleResult
        {
            get => _PendingUpscaleResult ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.PendingUpscaleResult>)Options.GetTypeInfo(typeof(global::XView.App.Settings.PendingUpscaleResult));
        }
    }
}
#pragma warning restore 472, 52, 219, 168, 162, 612
