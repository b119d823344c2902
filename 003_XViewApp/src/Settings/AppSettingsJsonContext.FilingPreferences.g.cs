#nullable enable
namespace XView.App.Settings {
    internal sealed partial class AppSettingsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the JSON property list for AppSettings. The array length of 14 must equal the
        /// number of entries filled below; an unfilled slot would be null. Slot order is the order
        /// members are written out.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AppSettingsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[14];

            // SchemaVersion is a plain int with NumberHandling left null, so the options decide
            // whether a quoted number is accepted. Under default options the value must be a JSON
            // number.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.AppSettings),
                Converter = null,
                Getter = static ownerResult => ((global::XView.App.Settings.AppSettings)ownerResult).SchemaVersion,
                Setter = static (ownerResult, member) => ((global::XView.App.Settings.AppSettings)ownerResult).SchemaVersion = member,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SchemaVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.AppSettings).GetProperty("SchemaVersion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Type.EmptyTypes, null)
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // Window is the only section entry that does not clear IsGetNullable and IsSetNullable
            // afterwards. Under options that respect nullable annotations, a null Window can
            // therefore still be read and written, while the sections below reject null.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::XView.App.Settings.WindowPlacement>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.AppSettings),
                Converter = null,
                Getter = static ownerResult => ((global::XView.App.Settings.AppSettings)ownerResult).Window,
                Setter = static (ownerResult, member) => ((global::XView.App.Settings.AppSettings)ownerResult).Window = member,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Window",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.AppSettings).GetProperty("Window", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::XView.App.Settings.WindowPlacement), global::System.Type.EmptyTypes, null)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::XView.App.Settings.ViewPreferences>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.AppSettings),
                Converter = null,
                Getter = static ownerResult => ((global::XView.App.Settings.AppSettings)ownerResult).View,
                Setter = static (ownerResult, member) => ((global::XView.App.Settings.AppSettings)ownerResult).View = member,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "View",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.AppSettings).GetProperty("View", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::XView.App.Settings.ViewPreferences), global::System.Type.EmptyTypes, null)
            };
            // The preference sections are created first and then marked non-nullable before they
            // go into the array. The flags must be set on the returned property info, because the
            // values object has no such fields.
            var info2Local = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            // With IsGetNullable false, options that respect nullable annotations make
            // serialization throw if View is null. Without that option the flag has no effect.
            info2Local.IsGetNullable = false;
            // With IsSetNullable false, a JSON null for "View" is rejected under
            // nullable-annotation checking and is not stored. Under options that do not check
            // annotations, a JSON null is assigned as is.
            info2Local.IsSetNullable = false;
            properties[2] = info2Local;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::XView.App.Settings.ImagePreferences>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.AppSettings),
                Converter = null,
                Getter = static ownerResult => ((global::XView.App.Settings.AppSettings)ownerResult).Image,
                Setter = static (ownerResult, member) => ((global::XView.App.Settings.AppSettings)ownerResult).Image = member,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Image",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.AppSettings).GetProperty("Image", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::XView.App.Settings.ImagePreferences), global::System.Type.EmptyTypes, null)
            };
            // Image follows the same non-nullable rule as View. A missing "Image" key leaves
            // whatever the constructor put there, because the setter is only called for keys that
            // are present.
            var info3Local = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            info3Local.IsGetNullable = false;
            info3Local.IsSetNullable = false;
            properties[3] = info3Local;

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::XView.App.Settings.UpscalePreferences>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.AppSettings),
                Converter = null,
                Getter = static ownerResult => ((global::XView.App.Settings.AppSettings)ownerResult).Upscale,
                Setter = static (ownerResult, member) => ((global::XView.App.Settings.AppSettings)ownerResult).Upscale = member,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Upscale",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.AppSettings).GetProperty("Upscale", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::XView.App.Settings.UpscalePreferences), global::System.Type.EmptyTypes, null)
            };
            // Upscale is non-nullable in the same way as the sections above.
            var info4Local = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            info4Local.IsGetNullable = false;
            info4Local.IsSetNullable = false;
            properties[4] = info4Local;

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::XView.App.Settings.TranslatePreferences>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.AppSettings),
                Converter = null,
                Getter = static ownerResult => ((global::XView.App.Settings.AppSettings)ownerResult).Translate,
                Setter = static (ownerResult, member) => ((global::XView.App.Settings.AppSettings)ownerResult).Translate = member,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Translate",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.AppSettings).GetProperty("Translate", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::XView.App.Settings.TranslatePreferences), global::System.Type.EmptyTypes, null)
            };
            // Translate is non-nullable in the same way as the sections above.
            var info5Local = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            info5Local.IsGetNullable = false;
            info5Local.IsSetNullable = false;
            properties[5] = info5Local;

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::XView.App.Settings.RecompressPreferences>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.AppSettings),
                Converter = null,
                Getter = static ownerResult => ((global::XView.App.Settings.AppSettings)ownerResult).Recompress,
                Setter = static (ownerResult, member) => ((global::XView.App.Settings.AppSettings)ownerResult).Recompress = member,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Recompress",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.AppSettings).GetProperty("Recompress", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::XView.App.Settings.RecompressPreferences), global::System.Type.EmptyTypes, null)
            };
            // Recompress is non-nullable in the same way as the sections above.
            var info6Local = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
            info6Local.IsGetNullable = false;
            info6Local.IsSetNullable = false;
            properties[6] = info6Local;

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::XView.App.Settings.ReadingHistory>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.AppSettings),
                Converter = null,
                Getter = static ownerResult => ((global::XView.App.Settings.AppSettings)ownerResult).History,
                Setter = static (ownerResult, member) => ((global::XView.App.Settings.AppSettings)ownerResult).History = member,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "History",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.AppSettings).GetProperty("History", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::XView.App.Settings.ReadingHistory), global::System.Type.EmptyTypes, null)
            };
            // History is non-nullable in the same way as the sections above. An empty history has
            // to be an empty object, not null, when annotations are enforced.
            var info7Local = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
            info7Local.IsGetNullable = false;
            info7Local.IsSetNullable = false;
            properties[7] = info7Local;

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::XView.App.Settings.FilingPreferences>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.AppSettings),
                Converter = null,
                Getter = static ownerResult => ((global::XView.App.Settings.AppSettings)ownerResult).Filing,
                Setter = static (ownerResult, member) => ((global::XView.App.Settings.AppSettings)ownerResult).Filing = member,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Filing",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.AppSettings).GetProperty("Filing", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::XView.App.Settings.FilingPreferences), global::System.Type.EmptyTypes, null)
            };
            // Filing is non-nullable in the same way as the sections above. Its own members are
            // described by the FilingPreferences type info below.
            var info8Local = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);
            info8Local.IsGetNullable = false;
            info8Local.IsSetNullable = false;
            properties[8] = info8Local;

            // Value-typed members such as this bool never get the nullable flags, since they
            // cannot hold null. A missing key leaves the constructor's value in place.
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.AppSettings),
                Converter = null,
                Getter = static ownerResult => ((global::XView.App.Settings.AppSettings)ownerResult).RestoreLastBookOnLaunch,
                Setter = static (ownerResult, member) => ((global::XView.App.Settings.AppSettings)ownerResult).RestoreLastBookOnLaunch = member,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RestoreLastBookOnLaunch",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.AppSettings).GetProperty("RestoreLastBookOnLaunch", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Type.EmptyTypes, null)
            };
            // RestoreLastBookOnLaunch is stored as a JSON true or false.
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);

            // ReuseRunningInstance is stored the same way. A JSON string such as "true" is not
            // accepted for a bool.
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.AppSettings),
                Converter = null,
                Getter = static ownerResult => ((global::XView.App.Settings.AppSettings)ownerResult).ReuseRunningInstance,
                Setter = static (ownerResult, member) => ((global::XView.App.Settings.AppSettings)ownerResult).ReuseRunningInstance = member,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ReuseRunningInstance",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.AppSettings).GetProperty("ReuseRunningInstance", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Type.EmptyTypes, null)
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);

            // RasterCacheGigabytes is read as an int with no range check here. Zero, negative
            // values or very large values pass through unchanged, so any limits must be enforced
            // by whoever uses the value. A non-integer or out-of-range JSON number fails
            // deserialization.
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.AppSettings),
                Converter = null,
                Getter = static ownerResult => ((global::XView.App.Settings.AppSettings)ownerResult).RasterCacheGigabytes,
                Setter = static (ownerResult, member) => ((global::XView.App.Settings.AppSettings)ownerResult).RasterCacheGigabytes = member,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RasterCacheGigabytes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.AppSettings).GetProperty("RasterCacheGigabytes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Type.EmptyTypes, null)
            };
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info11);

            // LastSessionEndedCleanly is written and read like any other setting. Its meaning
            // depends entirely on when callers set it and save.
            var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.AppSettings),
                Converter = null,
                Getter = static ownerResult => ((global::XView.App.Settings.AppSettings)ownerResult).LastSessionEndedCleanly,
                Setter = static (ownerResult, member) => ((global::XView.App.Settings.AppSettings)ownerResult).LastSessionEndedCleanly = member,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LastSessionEndedCleanly",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.AppSettings).GetProperty("LastSessionEndedCleanly", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Type.EmptyTypes, null)
            };
            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info12);

            // Unknown is the extension-data slot. Any JSON key that matches none of the members
            // above is kept here as a JsonElement and written back out at the top level when the
            // settings are saved. This lets keys that this type does not declare survive a
            // load-and-save round trip. Only one member of a type may carry IsExtensionData.
            var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::XView.App.Settings.AppSettings),
                Converter = null,
                Getter = static ownerResult => ((global::XView.App.Settings.AppSettings)ownerResult).Unknown,
                Setter = static (ownerResult, member) => ((global::XView.App.Settings.AppSettings)ownerResult).Unknown = member,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = true,
                NumberHandling = null,
                PropertyName = "Unknown",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::XView.App.Settings.AppSettings).GetProperty("Unknown", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>), global::System.Type.EmptyTypes, null)
            };
            // Because Unknown holds JsonElement values, the dictionary keeps its contents as raw
            // JSON. Its entries are not typed settings.
            properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info13);

            return properties;
        }
        /// <summary>
        /// Returns the FilingPreferences type info through the options, so the result reflects any
        /// converters or modifiers registered on those options. The cached value is assigned
        /// without a lock. A concurrent first access may call GetTypeInfo more than once, and the
        /// last assignment is the one kept.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.FilingPreferences> FilingPreferences
        {
            get => this._FilingPreferences ?? (this._FilingPreferences = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.FilingPreferences>)Options.GetTypeInfo(typeof(global::XView.App.Settings.FilingPreferences)));
        }
            /// <summary>
            /// Builds the type info for FilingPreferences when the options ask this context for it.
            /// </summary>
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.FilingPreferences> Create_FilingPreferences(global::System.Text.Json.JsonSerializerOptions options)
            {
                // A converter registered on the options for FilingPreferences takes precedence. In
                // that case the object metadata below is not built, and the converter alone
                // defines the JSON shape.
                if (!TryGetTypeInfoForRuntimeCustomConverter<global::XView.App.Settings.FilingPreferences>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::XView.App.Settings.FilingPreferences> jsonTypeInfo))
                {
                    var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::XView.App.Settings.FilingPreferences>
                    {
                        // Deserialization creates the object through its parameterless constructor
                        // and then applies setters. Removing that constructor breaks this creator.
                        ObjectCreator = static () => new global::XView.App.Settings.FilingPreferences(),
                        ObjectWithParameterizedConstructorCreator = null,
                        PropertyMetadataInitializer = _ => global::XView.App.Settings.AppSettingsJsonContext.FilingPreferencesPropInit(options),
                        ConstructorParameterMetadataInitializer = null,
                        ConstructorAttributeProviderFactory = static () => typeof(global::XView.App.Settings.FilingPreferences).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Type.EmptyTypes, null),
                        SerializeHandler = null
                    };

                    jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::XView.App.Settings.FilingPreferences>(options, objectInfo);
                    // Null means FilingPreferences takes its number handling from the options and
                    // sets no override of its own.
                    jsonTypeInfo.NumberHandling = null;
                }

                // The resolver is recorded on both paths, including when a runtime converter
                // supplied the info. This ties the type info to this context for later lookups
                // through the same options.
                jsonTypeInfo.OriginatingResolver = this;
                return jsonTypeInfo;
            }
    }
}
