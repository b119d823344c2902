using System.Text.Json;
using System.Text.Json.Serialization;

namespace XView.App.Settings
{
    /// <summary>root of the settings document</summary>
    public sealed record AppSettings
    {
        /// <summary>schema gets bumped when shape changes, so migration stays possible</summary>
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;

        /// <summary>last main window position, null when nobody has moved it yet</summary>
        public WindowPlacement? Window { get; set; }

        /// <summary>
        /// Sections start filled, so a section missing from the stored document still comes back
        /// non-null.
        /// </summary>
        public ViewPreferences View { get; set; } = new();
        public ImagePreferences Image { get; set; } = new();
        public UpscalePreferences Upscale { get; set; } = new ();
        public TranslatePreferences Translate { get; set; } = new ();
        public RecompressPreferences Recompress { get; set; } = new ();
        public ReadingHistory History { get; set; } = new ();
        public FilingPreferences Filing { get; set; } = new ();

        /// <summary>values the settings dialog keeps outside the sections (pixel budget, undo depth, ...)</summary>
        public XView.App.Dialogs.PendingSettings Pending { get; set; } = new ();

        /// <summary>
        /// Off by default, so launch opens nothing until the user opts in.
        /// </summary>
        public bool RestoreLastBookOnLaunch { get; set; }

        /// <summary>dropping a file while we're already running hands the path to the first instance instead of spawning a new window</summary>
        public bool ReuseRunningInstance { get; set; } = true;

        /// <summary>size limit of the rendered upscale/translate raster cache</summary>
        public int RasterCacheGigabytes { get; set; } = 3;

        /// <summary>if it's still false on the next launch we died dirty</summary>
        public bool LastSessionEndedCleanly { get; set; } = true;

        /// <summary>unrecognised top-level properties survive load/save instead of disappearing</summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Unknown { get; set; }

        /// <summary>
        /// New instances take this as their SchemaVersion, while a loaded document keeps its stored
        /// number. That is how an older file is told apart after a bump.
        /// </summary>
        public const int CurrentSchemaVersion = 2;

        /// <summary>
        /// One instance shared by every caller, and its setters are public, so any change to it is
        /// seen wherever Default is read. A with-copy is shallow, so the nested sections stay
        /// shared too.
        /// </summary>
        public static AppSettings Default { get; } = new AppSettings();
    }
}
