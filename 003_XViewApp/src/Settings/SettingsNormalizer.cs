/*
 * Repairs loaded settings section by section so later consumers can use every value without their
 * own checks. The public Normalize swaps each missing section for a fresh default, then sends it
 * to the private overload for its type, where bad numbers are clamped or reset, text is trimmed
 * and lists are cleaned, deduplicated and capped. Each overload returns a `with` copy and never
 * changes its input. Pending is only defaulted when null and is not otherwise checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using XView.App.Translate;
using XView.App.Overlays;
using XView.Core.Library;
using XView.Render.Backend;
using XView.Render.Filters;

namespace XView.App.Settings;

/// <summary>설정을 타입별로 되돌린다.</summary>
/// <remarks>
/// 범위 밖 숫자나 빈 값은 쓸 수 있는 값이나 기본값으로 되돌린다. 빠진 칸과 맞지 않는
/// 칸의 대응은 타입마다 다르므로 일반화하지 않고 묶음별로 둔다.
/// </remarks>
public static class SettingsNormalizer
{
    /// <summary>보기 설정을 소비 조건에 맞게 정규화한다.</summary>
    public static AppSettings Normalize(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A null section is first replaced with a new default instance and then normalized like
        // any loaded one, so defaults go through the same clamps.
        return settings with
        {
            View = Normalize(settings.View ?? new ViewPreferences()),
            Image = Normalize(settings.Image ?? new ImagePreferences()),
            Upscale = Normalize(settings.Upscale ?? new UpscalePreferences()),
            Translate = Normalize(settings.Translate ?? new TranslatePreferences()),
            History = Normalize(settings.History ?? new ReadingHistory()),
            Filing = Normalize(settings.Filing ?? new FilingPreferences()),
            Pending = settings.Pending ?? new XView.App.Dialogs.PendingSettings(),
        };
    }

    static TranslatePreferences Normalize(TranslatePreferences translate)
    {
        string endpoint = string.IsNullOrWhiteSpace(translate.Endpoint)
            ? TranslatePreferences.DefaultEndpoint
            : translate.Endpoint.Trim().TrimEnd('/');
        // Undefined enum values from a hand-edited file fall back to NewFile.
        TranslateSaveMode saveMode = Enum.IsDefined(translate.SaveMode)
            ? translate.SaveMode
            : TranslateSaveMode.NewFile;

        return translate with
        {
            Endpoint = endpoint,
            SaveMode = saveMode
        };
    }

    static UpscalePreferences Normalize(UpscalePreferences upscale)
    {
        string endpoint = string.IsNullOrWhiteSpace(upscale.Endpoint)
            ? new UpscalePreferences().Endpoint
            : upscale.Endpoint.Trim();
        string model = string.IsNullOrWhiteSpace(upscale.ModelId)
            ? "digital_art"
            : upscale.ModelId.Trim();
        // Blank entries are dropped, the rest are trimmed, and case-insensitive duplicates keep
        // their first spelling, so ["a", " A ", "b", ""] becomes ["a", "b"].
        var models = (upscale.ModelIds ?? Array.Empty<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The single fallback model is used only when the list ends up empty.
        if (models.Length == 0)
        {
            models = [model];
        }
        // Any scale other than 1, 2, 3, 4 or 8 becomes 4; for example 5 becomes 4.
        int scale = upscale.Scale is 1 or 2 or 3 or 4 or 8 ? upscale.Scale : 4;
        // An undefined action value read from the file falls back to Apply.
        UpscaleDecisionAction preferredDecisionAction =
            Enum.IsDefined(upscale.PreferredDecisionAction) ? upscale.PreferredDecisionAction : UpscaleDecisionAction.Apply;

        // ModelId is set to the first list entry, so with ModelId "b" and ModelIds ["a", "b"] the
        // result is "a"; the trimmed ModelId survives only when it becomes the fallback list.
        return upscale with
        {
            Endpoint = endpoint,
            ModelId = models[0],
            ModelIds = models,
            Scale = scale,
            PreferredDecisionAction = preferredDecisionAction
        };
    }

    static ImagePreferences Normalize(ImagePreferences image)
    {
        // NaN or infinity resets to the default; any finite value is clamped to 0 through 10.
        float filterAmount = float.IsFinite(image.FilterAmount) ? Math.Clamp(image.FilterAmount, 0f, 10f) : FilterSettings.DefaultAmount;
        // A non-finite soften or sharpen amount inherits the already repaired filterAmount, which
        // is then clamped to that filter's own maximum.
        float softenAmount = ClampAmount(image.EffectiveSoftenAmount, filterAmount, FilterSettings.MaxSoftenAmount);
        float sharpenAmount = ClampAmount(image.EffectiveSharpenAmount, filterAmount, FilterSettings.MaxSharpenAmount);
        // The source size limit is clamped to 0.25 through 8 megapixels, and a non-finite value
        // falls back to the default.
        float maxSourceMegapixels = float.IsFinite(image.MaxSourceMegapixels)
            ? Math.Clamp(image.MaxSourceMegapixels, 0.25f, 8f)
            : FilterSettings.DefaultMaxSourceMegapixels;

        return image with
        {
            FilterAmount = filterAmount,
            SoftenAmount = softenAmount,
            SharpenAmount = sharpenAmount,
            MaxSourceMegapixels = maxSourceMegapixels,
            Brightness = PageBrightness.Of(image.Brightness).Factor
        };
    }

    static float ClampAmount(float value, float inherited, float max)
        => float.IsFinite(value) ? Math.Clamp(value, 0f, max) : Math.Clamp(inherited, 0f, max);

    static FilingPreferences Normalize(FilingPreferences filing)
    {
        // 네 칸보다 길거나 짧거나 없는 슬롯 모음도 받아들인다.
        IReadOnlyList<FilingSlot> source = filing.Slots ?? Array.Empty<FilingSlot>();
        var slots = new List<FilingSlot>(4);
        // The result always has exactly four slots: entries past index 3 are dropped and missing
        // indexes get a default FilingSlot.
        for (int index = 0; index < 4; index++)
        {
            slots.Add(Normalize(index < source.Count ? source[index] : null));
        }

        return filing with { Slots = slots };
    }

    static FilingSlot Normalize(FilingSlot? slot)
    {
        if (slot is null)
        {
            return new FilingSlot();
        }

        // Whitespace-only folder or label text becomes empty; any other text is trimmed.
        string folder = string.IsNullOrWhiteSpace(slot.Folder) ? string.Empty : slot.Folder.Trim();
        string label = string.IsNullOrWhiteSpace(slot.Label) ? string.Empty : slot.Label.Trim();

        // 표기가 자리를 밀지 않도록 12자로 자른다.
        const int MaxLabelLength = 12;
        // A 15-character label keeps only its first 12 characters.
        if (label.Length > MaxLabelLength)
        {
            label = label[..MaxLabelLength];
        }

        return slot with
        {
            Folder = folder,
            Label = label
        };
    }

    static ViewPreferences Normalize(ViewPreferences view)
    {
        // Each numeric view value resets to its default when non-finite and is clamped to its own
        // minimum and maximum otherwise.
        double zoomStep = double.IsFinite(view.ZoomStep) ? Math.Clamp(view.ZoomStep, ViewPreferences.MinZoomStep, ViewPreferences.MaxZoomStep) : ViewPreferences.DefaultZoomStep;
        double repeat = double.IsFinite(view.PageRepeatVisibleSeconds)
            ? Math.Clamp(view.PageRepeatVisibleSeconds, ViewPreferences.MinPageRepeatVisibleSeconds, ViewPreferences.MaxPageRepeatVisibleSeconds)
            : ViewPreferences.DefaultPageRepeatVisibleSeconds;
        double folderListWidth = FolderListWidth.Clamp(view.FolderListWidth);
        double folderListOpacity = FolderListOpacity.Clamp(view.FolderListOpacity);

        return view with
        {
            ZoomStep = zoomStep,
            PageRepeatVisibleSeconds = repeat,
            FolderListWidth = folderListWidth,
            FolderListOpacity = folderListOpacity,
            FolderListFilter = view.FolderListFilter?.Trim() ?? string.Empty,
            FolderListUncheckedExtensions = FolderListExtensions.NormalizeExpression(view.FolderListUncheckedExtensions),
            FolderListCustomExtensions = FolderListExtensions.NormalizeExpression(view.FolderListCustomExtensions)
        };
    }

    /// <summary>최근 책 목록을 고르고 자른다.</summary>
    /// <remarks>
    /// 경로가 비었거나 앞에서 이미 나온 항목은 빼고, 음수 쪽은 0 으로 되돌리며,
    /// 최대 32 개까지만 남긴다.
    /// </remarks>
    static ReadingHistory Normalize(ReadingHistory history)
    {
        const int MaxRecent = 32;

        IReadOnlyList<RecentBook?> source = history.RecentBooks ?? Array.Empty<RecentBook>();
        // Paths are compared case-insensitively without trimming, so the first listed entry for a
        // path wins and later duplicates are dropped.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The capacity never exceeds the 32-entry cap, even for a long source list.
        var recent = new List<RecentBook>(Math.Min(source.Count, MaxRecent));
        for (int index = 0; index < source.Count; index++)
        {
            RecentBook? book = source[index];
            if (book is null || string.IsNullOrWhiteSpace(book.Path) || !seen.Add(book.Path))
            {
                continue;
            }

            // A negative page index is replaced in a copy; valid entries are added as the same
            // instance.
            recent.Add(book.PageIndex < 0 ? book with { PageIndex = 0 } : book);
            // Only kept entries count toward the cap, so skipped null, blank or duplicate entries
            // never use up a place.
            if (recent.Count == MaxRecent)
            {
                break;
            }
        }

        // A blank last-book path becomes null; any other value is kept as is, without trimming and
        // without checking it against the recent list.
        string? last = string.IsNullOrWhiteSpace(history.LastBookPath) ? null : history.LastBookPath;
        return history with { LastBookPath = last, RecentBooks = recent };
    }
}
