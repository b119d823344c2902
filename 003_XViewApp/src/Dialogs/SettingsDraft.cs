using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using XView.App.Input;
using XView.App.Settings;
using XView.App.ViewModels;

namespace XView.App.Dialogs;

public sealed record SettingsDialogResult(
    AppSettings Settings,
    PendingSettings Pending,
    string? TranslateApiKey = null);

/// <summary>A single editable copy of the settings, read by <see cref="SettingsDialog"/>.</summary>
public sealed class SettingsDraft
{
    private readonly AppSettings _source;
    private readonly PendingSettings _pendingSource;

    public SettingsDraft(AppSettings settings, PendingSettings pending,
        IReadOnlyCollection<string>? upscaleDirectoriesInUse = null,
        string? translateApiKey = null)
    {
        // Both sources are kept for ToResult, which copies them so that fields not surfaced here
        // survive the round trip.
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(pending);
        _source = settings;
        _pendingSource = pending;
        // Sections missing from the settings are replaced with default preferences, so each tab
        // always has values to show. Values held only in PendingSettings are read from pending,
        // not from settings.
        View = new ViewSettingsDraft(settings.View ?? new ViewPreferences(), pending.ShrinkOversizedOnly);
        Performance = new PerformanceSettingsDraft(pending.PixelBudgetMegabytes, settings.Upscale?.WorkRoot,
            upscaleDirectoriesInUse);
        Filing = new FilingSettingsDraft(pending, settings.Filing ?? new FilingPreferences());
        Startup = new StartupSettingsDraft(settings.RestoreLastBookOnLaunch,
            pending.RestoreWindowPlacement, pending.RecentFilesLimit);
        Translate = new TranslateSettingsDraft(settings.Translate ?? new TranslatePreferences(), translateApiKey ?? string.Empty);
    }

    public ViewSettingsDraft View { get; }
    public PerformanceSettingsDraft Performance { get; }
    public FilingSettingsDraft Filing { get; }
    public StartupSettingsDraft Startup { get; }
    /// <summary>The translate section.</summary>
    public TranslateSettingsDraft Translate { get; }

    /// <summary>
    /// Builds the confirmed result. Every section draft is folded onto a copy of the source
    /// settings, then the whole AppSettings goes through SettingsNormalizer before it is returned.
    /// The pending copy and the trimmed API key are not normalized.
    /// </summary>
    public SettingsDialogResult ToResult()
    {
        // A draft built from live settings round-trips those settings unchanged, so untouched
        // section values (never surfaced here) are preserved rather than reset to defaults.
        AppSettings settings = _source with { };
        settings.View = View.ToPreferences(_source.View ?? new ViewPreferences());
        settings.Filing = Filing.ToPreferences(_source.Filing ?? new FilingPreferences());
        settings.RestoreLastBookOnLaunch = Startup.RestoreLastBook;
        settings.Translate = Translate.ToPreferences(
            _source.Translate ?? new TranslatePreferences());
        // A missing Upscale section is created with defaults so the work root is always written. A
        // work root that is all whitespace comes back as an empty string.
        settings.Upscale = (_source.Upscale ?? new UpscalePreferences())
            with { WorkRoot = Performance.UpscaleWorkRoot.Trim() };

        // Filing writes its pending fields first. The initializer that follows then overwrites the
        // fields owned by the view, performance and startup tabs, so those four always come from
        // their own drafts.
        PendingSettings pending = Filing.ToPending(_pendingSource) with
        {
            ShrinkOversizedOnly = View.ShrinkOversizedOnly,
            PixelBudgetMegabytes = Performance.SelectedMegabytes,
            RestoreWindowPlacement = Startup.RestoreWindowPlacement,
            RecentFilesLimit = Startup.SelectedRecentFilesLimit
        };
        return new SettingsDialogResult(SettingsNormalizer.Normalize(settings), pending,
            Translate.ApiKey.Trim());
    }
}

/// <summary>One row of the read-only shortcut reference shown in the settings window.</summary>
public sealed record ShortcutRow(string Group, string Action, string Keys);

/// <summary>
/// The settings window's shortcut tab. Read-only: it reads the same catalog and key map
/// the window itself uses, so the listing cannot drift from behaviour.
/// </summary>
public static class ShortcutTable
{
    public static IReadOnlyList<ShortcutRow> Rows { get; } = Build();

    private static ShortcutRow[] Build()
    {
        IReadOnlyList<KeyBinding> bindings = KeyMap.Bindings;
        HashSet<InputCommand> listed = new();
        List<ShortcutRow> rows = new(bindings.Count);
        InputCommandGroup? group = null;
        for (int i = 0; i < bindings.Count; i++)
        {
            InputCommand command = bindings[i].Command;
            // A command bound to several keys gets a single row, because KeyMap.Describe lists all
            // of its keys. Commands missing from the catalog are skipped, and the group tracker is
            // left untouched for them.
            if (!listed.Add(command) || !InputCommandCatalog.TryGet(command, out InputCommandInfo info))
                continue;
            // The group name is carried by its first row only: the settings-window list has
            // no section headers to do that work, and repeating "페이지 이동" on every key
            // would bury the actions the table exists to show.
            string name = group == info.Group ? string.Empty : NameOf(info.Group);
            group = info.Group;
            rows.Add(new ShortcutRow(name, info.Label, KeyMap.Describe(command)));
        }
        return rows.ToArray();
    }

    private static string NameOf(InputCommandGroup group) => group switch
    {
        InputCommandGroup.Navigation => "페이지 이동",
        InputCommandGroup.File => "파일",
        InputCommandGroup.ViewMode => "보기 방식",
        InputCommandGroup.Zoom => "맞춤과 배율",
        InputCommandGroup.Rotation => "회전",
        InputCommandGroup.Window => "창",
        _ => string.Empty
    };
}

/// <summary>The settings window's Startup tab.</summary>
public sealed class StartupSettingsDraft : ObservableObject
{
    private bool _restoreLastBook;
    private bool _restoreWindowPlacement;
    private double _recentFilesLimit;

    public StartupSettingsDraft(bool restoreLastBook, bool restoreWindowPlacement, int recentFilesLimit)
    {
        _restoreLastBook = restoreLastBook;
        _restoreWindowPlacement = restoreWindowPlacement;
        _recentFilesLimit = recentFilesLimit;
    }

    public bool RestoreLastBook { get => _restoreLastBook; set => SetProperty(ref _restoreLastBook, value); }
    public bool RestoreWindowPlacement { get => _restoreWindowPlacement; set => SetProperty(ref _restoreWindowPlacement, value); }

    /// <summary>Slider value; 0 disables the list entirely.</summary>
    public double RecentFilesLimit
    {
        get => _recentFilesLimit;
        // A NaN from the slider is dropped, so the last valid value is kept.
        set { if (double.IsNaN(value)) return; SetProperty(ref _recentFilesLimit, value); }
    }

    /// <summary>
    /// These are the bounds for the slider. The setters do not enforce them.
    /// </summary>
    public static double RecentFilesMinimum => 0;
    public static double RecentFilesMaximum => 32;
    /// <summary>
    /// The slider may hold a fraction. For example, 7.5 becomes 8 under banker's rounding, 6.5
    /// becomes 6 and 12.4 becomes 12.
    /// </summary>
    public int SelectedRecentFilesLimit =>
        (int)System.Math.Round(_recentFilesLimit);
}

/// <summary>
/// The settings window's translate tab. Holds the endpoint and save mode taken from
/// <see cref="TranslatePreferences"/> plus the API key, which is passed in separately.
/// </summary>
public sealed class TranslateSettingsDraft : ObservableObject
{
    private string _endpoint;
    private string _apiKey;
    private int _saveModeIndex;

    public TranslateSettingsDraft(TranslatePreferences preferences, string apiKey)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        // A null endpoint falls back to this built-in address. An empty string is kept as it is.
        _endpoint = preferences.Endpoint ?? TranslatePreferences.DefaultEndpoint;
        _apiKey = apiKey ?? string.Empty;
        // Every save mode other than Overwrite maps to index 0, the new-file option.
        _saveModeIndex = preferences.SaveMode == Translate.TranslateSaveMode.Overwrite ? 1 : 0;
    }

    public static string OverwriteNotice =>
        "덮어쓰기는 원본을 휴지통으로 보낸 뒤 번역본을 원본 이름으로 저장합니다" +
        "(RAR·7Z 는 .cbz). 휴지통에 넣을 수 없으면 덮어쓰지 않고 새 파일로 저장합니다. " +
        "덮어쓰기로 바꾸면 확인을 한 번 묻습니다.";

    public string Endpoint
    {
        get => _endpoint;
        set => SetProperty(ref _endpoint, value ?? string.Empty);
    }

    public string ApiKey
    {
        get => _apiKey;
        set => SetProperty(ref _apiKey, value ?? string.Empty);
    }

    public int SaveModeIndex
    {
        get => _saveModeIndex;
        // The uint cast also rejects negative values, so only 0 (new file) and 1 (overwrite) are
        // stored. Anything else is ignored rather than clamped.
        set { if ((uint)value <= 1) SetProperty(ref _saveModeIndex, value); }
    }

    public XView.App.Translate.TranslateSaveMode SaveMode =>
        _saveModeIndex == 1 ? Translate.TranslateSaveMode.Overwrite : Translate.TranslateSaveMode.NewFile;

    public TranslatePreferences ToPreferences(TranslatePreferences source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return source with
        {
            Endpoint = _endpoint.Trim(),
            SaveMode = SaveMode
        };
    }
}
