/*
 * Shows a dialog where the user picks an upscale target, a local or remote engine, one or more
 * models and output settings, and turns those picks into an UpscaleDialogChoice when the primary
 * button is pressed. The constructor fills the controls from saved UpscalePreferences, then calls
 * ApplyEngine, ApplyTarget, ApplyArchiveFormat and UpdateBackgroundAvailability to set visibility
 * and enablement. Changing the engine rebuilds the model checkbox panel: from the local model
 * list, from a fixed server list, or from a server catalog fetched asynchronously. Every model
 * checkbox click re-runs UpdateBackgroundAvailability. The caller reads Choice after the dialog
 * closes; it stays null unless the primary click passed validation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using XView.App.Upscale;
using XView.App.Settings;
using System.Net.Http;

namespace XView.App.Dialogs;

public sealed partial class UpscaleDialog : ContentDialog
{
    /// <summary>
    /// Case-insensitive set of model ids that start checked whenever the model panel is rebuilt,
    /// and that are kept checked across a catalog refresh.
    /// </summary>
    private readonly HashSet<string> _savedModels;
    private readonly IReadOnlyList<string> _locallyUnsupported;

    private static readonly (string Id, string Label)[] DefaultServerModels =
    [
        ("digital_art", "Digital Art — 만화·웹툰"),
        ("remacri", "Remacri — 실사·인물"),
        ("nomos8k", "Nomos8k — 풍경·도시"),
        ("ultrasharp", "UltraSharp — 강한 선명도"),
        ("upscayl_standard", "Upscayl Standard — 범용")
    ];

    /// <summary>
    /// Shared by all dialog instances; when the 20-second timeout expires the request fails with
    /// TaskCanceledException, which RefreshModelsAsync catches.
    /// </summary>
    private static readonly HttpClient ModelCatalogHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>
    /// Set by OnClosed and read by RefreshModelsAsync after its await, so a late catalog reply does
    /// not touch a closed dialog.
    /// </summary>
    private bool _closed;
    private UpscaleDialogChoice? _choice;

    internal UpscaleDialog(bool canUpscaleWholeArchive, string? savedApiKey, UpscalePreferences preferences, UpscaleTarget? preferredTarget = null)
    {
        InitializeComponent();
        WholeArchiveItem.IsEnabled = canUpscaleWholeArchive;
        // With no preferred target the archive item is chosen when allowed. A WholeArchive
        // preference with canUpscaleWholeArchive false falls through to the last arm, which gives
        // index 0.
        TargetBox.SelectedIndex = preferredTarget switch
        {
            UpscaleTarget.CurrentImage => 0,
            UpscaleTarget.WholeArchive when canUpscaleWholeArchive => 1,
            _ => canUpscaleWholeArchive ? 1 : 0
        };
        ApiKeyBox.Password = savedApiKey ?? string.Empty;
        EndpointBox.Text = preferences.Endpoint;
        // When the list of saved model ids is empty, the single ModelId is used, so at least one
        // saved id is present.
        IReadOnlyList<string> savedModels = preferences.ModelIds.Count > 0 ? preferences.ModelIds : [preferences.ModelId];
        _savedModels = new HashSet<string>(savedModels, StringComparer.OrdinalIgnoreCase);
        _locallyUnsupported = preferences.LocallyUnsupportedModels;
        foreach (var check in ModelChecks.Children.OfType<CheckBox>())
            check.IsChecked = _savedModels.Contains(check.Tag as string ?? string.Empty);
        // SelectTag leaves the current selection in place when no item carries the tag.
        SelectTag(ScaleBox, preferences.Scale.ToString(CultureInfo.InvariantCulture));
        RestoreFaceBox.IsChecked = preferences.RestoreFace;
        EnhanceTextureBox.IsChecked = preferences.EnhanceTexture;
        BackgroundBox.IsChecked = preferences.RunInBackground;
        SelectTag(ArchiveFormatBox, NormalizeFormatTag(preferences.OutputFormat));
        QualitySlider.Value = Math.Clamp(preferences.Quality, UpscaleRequestOptions.MinQuality, UpscaleRequestOptions.MaxQuality);
        SelectTag(ArchiveCompressionBox, preferences.ArchiveCompression.ToString());
        // A stored concurrency outside the allowed range is pulled to the nearest bound before its
        // tag is looked up.
        SelectTag(ConcurrencyBox, Math.Clamp(preferences.ArchiveConcurrency, UpscaleRequestOptions.MinConcurrency, UpscaleRequestOptions.MaxConcurrency).ToString(CultureInfo.InvariantCulture));
        SelectTag(EngineBox, preferences.Engine.ToString());
        // ApplyEngine must run before UpdateBackgroundAvailability, because the latter counts
        // checks in the panel that ApplyEngine fills.
        ApplyEngine();
        ApplyTarget();
        ApplyArchiveFormat();
        UpdateBackgroundAvailability();
    }

    /// <summary>
    /// Falls back to "png" when no format item is selected.
    /// </summary>
    private string SelectedArchiveFormat => (ArchiveFormatBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "png";
    /// <summary>
    /// A missing or unparsable tag yields DefaultConcurrency; a parsed value is clamped to the
    /// allowed range.
    /// </summary>
    private int SelectedConcurrency => int.TryParse((ConcurrencyBox.SelectedItem as ComboBoxItem)?.Tag as string, CultureInfo.InvariantCulture, out var value)
        ? Math.Clamp(value, UpscaleRequestOptions.MinConcurrency, UpscaleRequestOptions.MaxConcurrency)
        : UpscaleRequestOptions.DefaultConcurrency;

    private UpscaleArchiveCompression SelectedArchiveCompression =>
        Enum.TryParse<UpscaleArchiveCompression>((ArchiveCompressionBox.SelectedItem as ComboBoxItem)?.Tag as string, out var value)
            ? value : UpscaleArchiveCompression.Normal;

    private void OnTargetChanged(object sender, SelectionChangedEventArgs e)
    {
        // These handlers can fire before every named control is assigned, so each one checks a
        // control it depends on for null first.
        if (ArchiveOutputOptions is not null) ApplyTarget();
    }

    private void OnArchiveFormatChanged(object sender, SelectionChangedEventArgs e)
    {
        if (QualitySlider is not null) ApplyArchiveFormat();
    }

    private void OnQualityChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (QualityText is not null) ApplyArchiveFormat();
    }

    private void ApplyTarget()
    {
        ArchiveOutputOptions.Visibility = TargetBox.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyArchiveFormat()
    {
        // Only "jpg" and "webp" enable the quality slider; PNG ignores the quality value.
        var lossy = SelectedArchiveFormat is "jpg" or "webp";
        QualitySlider.IsEnabled = lossy;
        var quality = (int)Math.Round(QualitySlider.Value);
        QualityText.Text = lossy
            ? $"품질 {quality} — 낮추면 파일이 작아지고, 90 아래부터 선이 흐려질 수 있습니다. ZIP 압축 단계는 크기에 거의 영향이 없고, 동시 작업은 GPU 하나를 나눠 쓰므로 2 이상이 꼭 빠르지는 않습니다."
            : "PNG 는 무손실이라 품질 값이 없습니다. 크기를 줄이려면 WebP 나 JPEG 를 고르세요. ZIP 압축 단계는 크기에 거의 영향이 없고, 동시 작업은 GPU 하나를 나눠 쓰므로 2 이상이 꼭 빠르지는 않습니다.";
    }

    private static CheckBox MakeModelCheck(string text, string tag, bool isChecked) => new()
    {
        Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
        Tag = tag,
        IsChecked = isChecked,
        MinWidth = 0,
        HorizontalContentAlignment = HorizontalAlignment.Stretch
    };

    /// <summary>
    /// A format is trimmed and lowercased, so " JPEG " becomes "jpg"; null and unknown values map
    /// to "png".
    /// </summary>
    private static string NormalizeFormatTag(string format) => format?.Trim().ToLowerInvariant() switch
    {
        "jpg" or "jpeg" => "jpg",
        "webp" => "webp",
        _ => "png"
    };

    /// <summary>
    /// Any tag other than exactly "Remote", including no selection, means Local.
    /// </summary>
    private UpscaleEngineKind SelectedEngine =>
        string.Equals((EngineBox.SelectedItem as ComboBoxItem)?.Tag as string, nameof(UpscaleEngineKind.Remote), StringComparison.Ordinal)
            ? UpscaleEngineKind.Remote
            : UpscaleEngineKind.Local;

    internal UpscaleDialogChoice? Choice => _choice;

    private void OnLoaded(object sender, RoutedEventArgs e) { if (SelectedEngine == UpscaleEngineKind.Remote) _ = RefreshModelsAsync(); }

    private void OnEngineChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips the event while the model panel is still null, which can happen when the selection
        // changes during InitializeComponent.
        if (!IsLoaded && ModelChecks is null) return;
        ApplyEngine();
        if (SelectedEngine == UpscaleEngineKind.Remote) _ = RefreshModelsAsync();
    }

    private void ApplyEngine()
    {
        var local = SelectedEngine == UpscaleEngineKind.Local;
        ServerSettings.Visibility = local ? Visibility.Collapsed : Visibility.Visible;
        ServerOnlyOptions.Visibility = local ? Visibility.Collapsed : Visibility.Visible;
        RefreshModelsButton.Visibility = local ? Visibility.Collapsed : Visibility.Visible;
        ModelCatalogStatus.Visibility = local ? Visibility.Collapsed : Visibility.Visible;
        IntroText.Text = local
            ? "이 PC 에서 처리합니다. 그림이 밖으로 나가지 않고 인터넷도 필요 없습니다."
            : "solreVio Pro 서버로 이미지를 전송합니다. 결과를 먼저 열어 비교한 뒤 원본에 적용할 수 있습니다.";
        EngineNotice.Text = local
            ? "얼굴 복원과 질감 강화는 서버에서만 됩니다. 배율은 모델이 정합니다."
            : "이미지가 서버로 전송됩니다.";
        ModelHeaderText.Text = local
            ? "AI 모델 (여러 개 선택 시 결과를 나란히 비교합니다)"
            : "AI 모델 (서버 전체 목록, 여러 개 선택 가능)";
        // Rebuilding clears the panel, so checks the user made before switching engines are lost;
        // the new boxes start from _savedModels.
        if (local) PopulateLocalModels(); else PopulateSavedServerModels();
        UpdateBackgroundAvailability();
    }

    private void PopulateLocalModels()
    {
        ModelChecks.Children.Clear();
        foreach (var model in LocalUpscaleModel.All)
        {
            var unsupported = LocalModelSupportMemo.IsKnownUnsupported(_locallyUnsupported, model.Name);
            // A model with scales 2 and 4 shows "2·4" followed by the suffix.
            var scales = $"{string.Join("·", model.Scales)}배";
            var note = unsupported ? "  ⚠ 이 PC 에서 그래픽 메모리에 올리지 못한 모델입니다" : "";
            // A saved model that is known not to load on this machine starts unchecked, even
            // though its id is saved.
            var check = MakeModelCheck($"{model.DisplayName} ({scales}) — {model.Description}{note}",
                model.Name, _savedModels.Contains(model.Name) && !unsupported);
            check.Click += OnModelCheckClick;
            ModelChecks.Children.Add(check);
        }

        // Keeps at least one local model checked: the first one not known to be unsupported, or
        // else the very first box.
        if (!ModelChecks.Children.OfType<CheckBox>().Any(check => check.IsChecked == true))
        {
            var first = ModelChecks.Children.OfType<CheckBox>().FirstOrDefault(check => !LocalModelSupportMemo.IsKnownUnsupported(_locallyUnsupported, check.Tag as string ?? string.Empty))
                        ?? ModelChecks.Children.OfType<CheckBox>().FirstOrDefault();
            if (first is not null) first.IsChecked = true;
        }
    }

    private void PopulateSavedServerModels()
    {
        ModelChecks.Children.Clear();
        foreach (var (id, label) in DefaultServerModels)
        {
            var check = MakeModelCheck(label, id, _savedModels.Contains(id));
            check.Click += OnModelCheckClick;
            ModelChecks.Children.Add(check);
        }
    }

    private void OnClosed(ContentDialog sender, ContentDialogClosedEventArgs args)
        => _closed = true;

    private void OnRefreshModelsClick(object sender, RoutedEventArgs e) => _ = RefreshModelsAsync();

    private async Task RefreshModelsAsync()
    {
        // Any absolute URI is accepted here; the http/https check happens only on the primary
        // click.
        if (!Uri.TryCreate(EndpointBox.Text?.Trim(), UriKind.Absolute, out var endpoint)) { ModelCatalogStatus.Text = "API 주소를 확인한 뒤 새로 고침해 주세요."; return; }

        ModelCatalogStatus.Text = "서버 모델 목록을 확인하는 중입니다…";
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the control updates below
            // require.
            var models = await new UpscaleModelCatalogClient(ModelCatalogHttp).ListAsync(endpoint, ApiKeyBox.Password).ConfigureAwait(true);
            // The dialog may close, or the engine switch to Local, while the request is in flight;
            // its controls are then left untouched and no choice depends on the fetched list.
            if (_closed || SelectedEngine != UpscaleEngineKind.Remote) return;
            // An empty catalog leaves the current checkboxes as they are.
            if (models.Length == 0) { ModelCatalogStatus.Text = "서버가 사용 가능한 모델을 반환하지 않았습니다. 현재 목록을 유지합니다."; return; }

            // Merges the current checks with the saved ids, so a model stays checked after the
            // refresh if either set names it.
            var selected = ModelChecks.Children.OfType<CheckBox>().Where(check => check.IsChecked == true)
                .Select(check => check.Tag as string ?? "").Where(id => id.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
            selected.UnionWith(_savedModels);
            ModelChecks.Children.Clear();
            foreach (var model in models)
            {
                var custom = model.IsCustom ? " [사용자 모델]" : "";
                var description = string.IsNullOrWhiteSpace(model.Description) ? "" : " — " + model.Description;
                var check = MakeModelCheck(model.Name + custom + description, model.Id, selected.Contains(model.Id));
                check.Click += OnModelCheckClick;
                ModelChecks.Children.Add(check);
            }
            ModelCatalogStatus.Text = $"서버에서 모델 {models.Length}개를 불러왔습니다.";
            // The new panel can change how many boxes are checked, so background availability is
            // recomputed.
            UpdateBackgroundAvailability();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidDataException)
        {
            // Only these three exception types are handled, and only the status text changes; the
            // existing model list stays.
            if (!_closed) ModelCatalogStatus.Text = "서버 모델 목록을 읽지 못했습니다. 현재 목록을 유지합니다: " + ex.Message;
        }
    }

    private void OnModelCheckClick(object sender, RoutedEventArgs e) => UpdateBackgroundAvailability();

    private void UpdateBackgroundAvailability()
    {
        var selectedCount = ModelChecks.Children.OfType<CheckBox>().Count(check => check.IsChecked == true);
        // Background processing is allowed only when exactly one model is checked. Otherwise the
        // box is also unchecked, which overrides the restored preference.
        var allowed = selectedCount == 1;
        BackgroundBox.IsEnabled = allowed;
        BackgroundNotice.Text = allowed
            ? "F12를 누를 때마다 오른쪽 작업 목록에 추가되며, 완료되면 원본 옆에 _upscaled 이름으로 저장합니다. 원본은 그대로입니다."
            : "백그라운드 자동 반영은 단일 모델을 선택했을 때만 사용할 수 있습니다.";
        if (!allowed) BackgroundBox.IsChecked = false;
    }

    private static void SelectTag(ComboBox box, string tag)
    {
        for (var i = 0; i < box.Items.Count; i++)
        {
            if (box.Items[i] is ComboBoxItem item && string.Equals(item.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedIndex = i;
                return;
            }
        }
    }

    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        var engine = SelectedEngine;
        // Requires an absolute http or https URI, but this is enforced only for the Remote engine.
        var endpointOk = Uri.TryCreate(EndpointBox.Text?.Trim(), UriKind.Absolute, out var parsed)
                         && (string.Equals(parsed.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                             || string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
        if (engine == UpscaleEngineKind.Remote && !endpointOk)
        {
            ValidationText.Text = "API 주소는 http:// 또는 https://로 시작해야 합니다.";
            // Cancelling keeps the dialog open and leaves _choice unset.
            args.Cancel = true;
            return;
        }

        // The Local engine does not need an endpoint, yet the choice requires a Uri, so a fixed
        // localhost address fills in.
        parsed ??= new Uri("http://localhost");
        var key = ApiKeyBox.Password?.Trim() ?? string.Empty;
        var models = ModelChecks.Children.OfType<CheckBox>()
            .Where(check => check.IsChecked == true)
            .Select(check => check.Tag as string)
            .Where(tag => !string.IsNullOrWhiteSpace(tag))
            .Cast<string>()
            .ToArray();
        if (models.Length == 0)
        {
            ValidationText.Text = "AI 모델을 하나 이상 선택해 주세요.";
            args.Cancel = true;
            return;
        }
        var scaleText = (ScaleBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "4";
        // A missing or unparsable scale tag becomes 4.
        var scale = int.TryParse(scaleText, CultureInfo.InvariantCulture, out var parsedScale) ? parsedScale : 4;
        if (engine == UpscaleEngineKind.Local)
        {
            // Local backends cover only the scales each model was shipped for.
            var unsupported = models
                .Select(LocalUpscaleModel.Find)
                .Where(model => model is not null && !model.Supports(scale))
                .Select(model => model!.DisplayName)
                .ToArray();
            if (unsupported.Length > 0)
            {
                ValidationText.Text = $"{string.Join(", ", unsupported)} 모델은 {scale}배를 내지 못합니다. 배율을 바꾸거나 그 모델을 빼 주세요.";
                args.Cancel = true;
                return;
            }
        }
        var target = TargetBox.SelectedIndex == 1 ? UpscaleTarget.WholeArchive : UpscaleTarget.CurrentImage;
        // ModelId takes the first checked box in panel order, while the full models array is
        // passed separately for multi-model runs.
        _choice = new UpscaleDialogChoice(engine, parsed, key, target, models, new UpscaleRequestOptions
        {
            ModelId = models[0],
            Scale = scale,
            OutputFormat = SelectedArchiveFormat,
            Quality = (int)Math.Round(QualitySlider.Value),
            ArchiveCompression = SelectedArchiveCompression,
            Concurrency = SelectedConcurrency,
            RestoreFace = RestoreFaceBox.IsChecked == true,
            EnhanceTexture = EnhanceTextureBox.IsChecked == true
        }, BackgroundBox.IsChecked == true);
    }
}
