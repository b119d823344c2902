/*
 * Shows AI upscale progress as a dialog whose close button means either "cancel" or "OK". Callers
 * may call PrepareModels to lay out one row per model id. SetModelProgress then updates a row,
 * creating it on demand, and CompleteModel removes it. SetFailure turns the same dialog into a
 * failure notice and sets _showsFailure. The close-button handler reads that flag to decide
 * whether CancelRequested fires. WaitForCloseAsync lets the caller await the Closed event
 * whichever way the dialog ends.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using XView.App.Upscale;

namespace XView.App.Dialogs;

public sealed partial class UpscaleProgressDialog : ContentDialog
{
    // 실패 창에서는 CloseButton 이 곧 "확인"이다. 취소 의도로 바꿔 읽지 않도록 한곳에서 가른다.
    private bool _showsFailure;

    // XAML 의 x:Name 으로 소스 생성기가 떨궈 준다 — 코드에 자식 컨트롤 참조를 다시 들지 않는다.
    private readonly TaskCompletionSource _closed =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    // 모델 진행 줄은 모델 id 로 찾는다 — 실패·취소 뒤 잔여 호출이 다른 모델의 숫자를 쓰지 않게.
    private readonly Dictionary<string, ModelProgressControls> _models =
        new(StringComparer.OrdinalIgnoreCase);

    // 기본 인자 생성자는 XAML 이 요구한다 — 도구 시트에서는 항상 엔진을 넘겨 쓴다.
    internal UpscaleProgressDialog() : this(UpscaleEngineKind.Local)
    {
    }

    internal UpscaleProgressDialog(UpscaleEngineKind engine)
    {
        InitializeComponent();
        // Only Local gets the on-device hint; every other engine kind gets the server wording.
        HintText.Text = engine == UpscaleEngineKind.Local
            ? "이 PC 의 그래픽 장치로 처리합니다. 이미지 크기와 선택한 모델에 따라 시간이 달라집니다."
            : "서버 처리 시간은 이미지 크기와 선택한 모델에 따라 달라집니다.";
    }

    // 처리를 시작한 쪽이 이 이벤트로 취소 토큰을 받는다. 다이얼로그는 결과만 외부에 알린다.
    internal event EventHandler? CancelRequested;

    internal void SetStatus(string status)
    {
        StatusText.Text = status;
    }

    // 진행률을 아는 경로에서는 보이는 줄을 단계별 배치 전체로 시작시킨다.
    internal void PrepareModels(IEnumerable<string> modelIds)
    {
        foreach (string id in modelIds)
        {
            // Ids already in the dictionary keep their row, so preparing the same batch twice adds
            // no duplicates (ids compare case-insensitively).
            if (_models.ContainsKey(id))
            {
                continue;
            }
            var caption = new TextBlock { Text = id + " · 준비 중…", TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap };
            var percent = new TextBlock
            {
                Text = "0%",
                MinWidth = 48,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right,
                TextAlignment = Microsoft.UI.Xaml.TextAlignment.Right
            };
            // The star column takes the caption and wraps it, while the Auto column keeps the
            // percent text right-aligned at its own width.
            var header = new Grid { ColumnSpacing = 8 };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
            Grid.SetColumn(percent, 1);
            header.Children.Add(caption);
            header.Children.Add(percent);
            var bar = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch };
            var container = new StackPanel { Spacing = 4, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch };
            container.Children.Add(header);
            container.Children.Add(bar);
            ModelProgressRows.Children.Add(container);
            _models.Add(id, new ModelProgressControls(bar, caption, percent, container));
        }
        // Once model rows exist they carry the progress, so the indeterminate ring is stopped and
        // hidden.
        BusyRing.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        BusyRing.IsActive = false;
        ModelProgressRows.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
    }

    internal void SetModelProgress(string modelId, double percent, string status)
    {
        if (!_models.TryGetValue(modelId, out ModelProgressControls? controls))
        {
            // An id that was never prepared gets its row built here, which also hides the busy
            // ring. A later call with the same id then finds it.
            PrepareModels([modelId]);
            controls = _models[modelId];
        }
        // NaN and infinities become 0, and the rest is clamped into the bar's 0–100 range. For
        // example, 140 becomes 100, -5 becomes 0, and NaN becomes 0.
        double clamped = Math.Clamp(double.IsFinite(percent) ? percent : 0, 0, 100);
        controls.Bar.Value = clamped;
        // A blank status shows the bare id, for example "x4" rather than "x4 · ".
        controls.Status.Text = string.IsNullOrWhiteSpace(status) ? modelId : modelId + " · " + status;
        // The "0.#" format keeps at most one decimal and drops a trailing zero: 42 shows "42%",
        // 42.5 shows "42.5%".
        controls.Percent.Text = $"{clamped:0.#}%";
    }

    internal void CompleteModel(string modelId)
    {
        // An unknown or already completed id returns without touching the layout.
        if (!_models.Remove(modelId, out ModelProgressControls? controls))
        {
            return;
        }
        ModelProgressRows.Children.Remove(controls.Container);
        // When the last row goes, the whole rows area is collapsed rather than left as an empty
        // block.
        if (_models.Count == 0)
        {
            ModelProgressRows.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }
    }

    // 자동 닫기 대신 원인을 남긴 채 연다 — 사용자가 확인을 눌러야 닫힌다.
    internal void SetFailure(string category, string detail)
    {
        // This must be set before the user can press the button, so the next close reads as "OK"
        // and not as a cancel request.
        _showsFailure = true;
        Title = "AI 업스케일 실패";
        CloseButtonText = "확인";
        BusyRing.IsActive = false;
        BusyRing.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        ModelProgressRows.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        HintText.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        StatusText.Text = category;
        FailureDetailText.Text = detail;
        // The detail line only takes space when there is something to show.
        FailureDetailText.Visibility = string.IsNullOrWhiteSpace(detail)
            ? Microsoft.UI.Xaml.Visibility.Collapsed
            : Microsoft.UI.Xaml.Visibility.Visible;
    }

    /// <summary>
    /// An indeterminate (null) checkbox state counts as off.
    /// </summary>
    internal bool AutoApply => AutoApplyCheck.IsChecked.GetValueOrDefault();

    internal void LockAutoApply()
    {
        AutoApplyCheck.IsEnabled = false;
    }

    /// <summary>
    /// Continuations run asynchronously, so code awaiting this does not run inline inside the
    /// Closed handler.
    /// </summary>
    internal Task WaitForCloseAsync()
    {
        return _closed.Task;
    }

    // 진행 중에는 CloseButton 이 취소 버튼이다 — 실패 창에서는 플래그로 확인 의도를 복원한다.
    private void OnCloseButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // During processing the close button is the cancel; the dialog only raises the event, and
        // cancelling the work is up to the subscriber.
        if (!_showsFailure)
        {
            CancelRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnClosed(ContentDialog sender, ContentDialogClosedEventArgs args)
    {
        // TrySetResult tolerates a repeated Closed event without throwing.
        _closed.TrySetResult();
    }

    private sealed record ModelProgressControls(ProgressBar Bar, TextBlock Status, TextBlock Percent, Microsoft.UI.Xaml.FrameworkElement Container);
}
