using System.Text.Json.Nodes;

namespace XView.App.Settings;

/// <summary>Upgrades a settings document from one version.</summary>
public interface ISettingsMigration
{
    /// <summary>
    /// The version this migration upgrades from, applied in place to the document.
    /// </summary>
    int FromVersion { get; }

    void Apply(JsonObject document);
}
