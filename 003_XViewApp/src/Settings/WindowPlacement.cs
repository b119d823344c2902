using System.Text.Json.Serialization;

namespace XView.App.Settings;

/// <summary>
/// The window's saved placement.
/// </summary>
public sealed record WindowPlacement
{
    /// <summary>Screen x of the left edge, in physical pixels.</summary>
    public int X { get; set; }

    /// <summary>
    /// Screen y of the top edge, in physical pixels.
    /// </summary>
    public int Y { get; set; }

    /// <summary>Size in physical pixels.</summary>
    public int Width { get; set; }

    /// <summary>
    /// Height in physical pixels; a zero width or height makes the resolver ignore the placement.
    /// </summary>
    public int Height { get; set; }

    /// <summary>The scale the rectangle was captured at; <see cref="WindowPlacementResolver"/> rescales from it.</summary>
    public double DpiScale { get; set; } = 1;

    /// <summary>
    /// Read leniently so an unknown show state does not stop the placement from loading.
    /// </summary>
    [JsonConverter(typeof(LenientEnumConverter<WindowShowState>))]
    public WindowShowState State { get; set; }

    /// <summary>
    /// Keys this version does not understand, kept verbatim so rewriting the file never deletes
    /// what a newer build wrote.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Unknown { get; set; }

    /// <summary>
    /// Computed from the stored fields and left out of the JSON so the file holds only X, Y, Width
    /// and Height.
    /// </summary>
    [JsonIgnore]
    public PixelRect Bounds => new(X, Y, Width, Height);

    /// <summary>Builds a placement from bounds, scale, show state and unknown keys.</summary>
    public static WindowPlacement FromBounds(in PixelRect bounds, double dpiScale, WindowShowState state,
        Dictionary<string, System.Text.Json.JsonElement>? unknown = null) =>
        new() { X = bounds.X, Y = bounds.Y, Width = bounds.Width, Height = bounds.Height, DpiScale = dpiScale, State = state, Unknown = unknown };
}
