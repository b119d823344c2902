using System.Text.Json;
using System.Text.Json.Serialization;
using XView.Render.Backend;
using XView.Render.Filters;

namespace XView.App.Settings;

/// <summary>그림 품질: 필터, 확대 보간, 밝기. 전역 설정이자 책(CBZ/ZIP) 안에 들어가는 값.</summary>
public sealed record ImagePreferences
{
    [JsonConverter(typeof(LenientEnumConverter<ImageFilterLevel>))]
    public ImageFilterLevel FilterLevel { get; set; }

    /// <summary>The shared strength, used by a pass whose own amount is not set.</summary>
    public float FilterAmount { get; set; } = FilterSettings.DefaultAmount;

    public float? SoftenAmount { get; set; }

    public float? SharpenAmount { get; set; }

    public float MaxSourceMegapixels { get; set; } = FilterSettings.DefaultMaxSourceMegapixels;

    [JsonConverter(typeof(LenientEnumConverter<InterpolationQuality>))]
    public InterpolationQuality Interpolation { get; set; } = InterpolationQuality.Linear;

    /// <summary>1 = the page as decoded.</summary>
    public float Brightness { get; set; } = 1f;

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Unknown { get; set; }

    [JsonIgnore]
    public float EffectiveSoftenAmount => SoftenAmount ?? FilterAmount;

    [JsonIgnore]
    public float EffectiveSharpenAmount => SharpenAmount ?? FilterAmount;

    public FilterSettings ToFilterSettings() =>
        new(FilterLevel, MaxSourceMegapixels, EffectiveSoftenAmount, EffectiveSharpenAmount);
}
