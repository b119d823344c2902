using CommunityToolkit.Mvvm.ComponentModel;
using XView.App.Upscale;
using XView.Core.Pipeline;

namespace XView.App.Dialogs;

/// <summary>대화 상자가 손대는 설정의 임시 그릇. 승인되기 전에는 저장소와 같은 값을 가리키지 않는다.</summary>
public sealed class PerformanceSettingsDraft : ObservableObject
{
    /// <summary>슬라이더의 범위와 눈금(MB).</summary>
    public const double MinimumMegabytes = 384, MaximumMegabytes = 2048, StepMegabytes = 64;

    /// <summary>
    /// Automatic mode is held separately, so switching back to manual keeps the last slider value
    /// instead of losing it.
    /// </summary>
    private bool _isAutomatic;
    private double _megabytes;
    /// <summary>자동일 때 실제로 쓰는 상한.</summary>
    private readonly long _automaticBytes = new PageProviderOptions().PixelBudgetBytes;

    /// <summary>업스케일 작업 폴더. 비어 있으면 기본 자리를 쓴다.</summary>
    private string _upscaleWorkRoot;

    /// <summary>작업 폴더에 대해 보여줄 알림.</summary>
    private string _upscaleWorkRootNotice = string.Empty;

    /// <summary>
    /// This text is shown until the first refresh replaces it.
    /// </summary>
    private string _upscaleTempText = "작업 폴더를 재는 중…";

    /// <summary>
    /// These folders are never deleted here. Their count is only reported in the measurement text.
    /// </summary>
    private readonly IReadOnlyCollection<string> _upscaleDirectoriesInUse;

    public PerformanceSettingsDraft(int megabytes, string? upscaleWorkRoot = null, IReadOnlyCollection<string>? upscaleDirectoriesInUse = null)
    {
        // Zero or a negative value means automatic. In that case the slider starts at the
        // automatic cap, in whole MB.
        _isAutomatic = megabytes <= 0;
        _megabytes = _isAutomatic ? _automaticBytes / PixelBudgetText.BytesPerMegabyte : megabytes;
        _upscaleWorkRoot = upscaleWorkRoot ?? string.Empty;
        _upscaleDirectoriesInUse = upscaleDirectoriesInUse ?? [];
    }

    /// <summary>중단·완료된 도우미 폴더가 실제로 차지한 디스크 — 재개와 재검토를 위해 여기에 남기며, 이 도우미에서만 치운다.</summary>
    public string UpscaleTempText { get => _upscaleTempText; private set => SetProperty(ref _upscaleTempText, value); }

    /// <summary>지우는 동안은 다시 누르지 못하게 한다.</summary>
    public bool CanDeleteUpscaleTemp => !_upscaleTempBusy;

    /// <summary>작업 폴더를 다시 재어 보인다.</summary>
    public async Task RefreshUpscaleTempAsync()
    {
        // The root is resolved on the calling thread. Only the disk walk runs on the thread pool.
        var root = UpscalePaths.ResolveRoot(_upscaleWorkRoot);
        // Busy is set before the await, so the delete button stays disabled during the walk. The
        // finally block re-enables it even if measuring throws.
        SetBusy(true);
        try
        {
            var (directories, bytes) = await Task.Run(() => UpscalePaths.Measure(root));
            UpscaleTempText = directories == 0
                ? "작업 폴더에 남은 임시 파일이 없습니다."
                : $"작업 폴더 {directories}개, {FormatBytes(bytes)}" + (_upscaleDirectoriesInUse.Count > 0 ? $" — 그중 진행 중·보류 {_upscaleDirectoriesInUse.Count}개는 남깁니다." : string.Empty);
        }
        finally { SetBusy(false); }
    }

    private bool _upscaleTempBusy;

    /// <summary>끝난 도우미의 디스크를 비운다 — 쓰이는 중인 폴더는 남긴다.</summary>
    public async Task DeleteUpscaleTempAsync()
    {
        var root = UpscalePaths.ResolveRoot(_upscaleWorkRoot);
        SetBusy(true);
        try
        {
            // Folders that are in use are kept. The returned kept count can also include locked
            // folders that failed to delete.
            var (removed, freed, kept) = await Task.Run(() => UpscalePaths.DeleteFinished(root, _upscaleDirectoriesInUse));
            UpscaleTempText = $"{removed}개 폴더, {FormatBytes(freed)} 를 지웠습니다." + (kept > 0 ? $" 진행 중이거나 잠긴 {kept}개는 남겼습니다." : string.Empty);
        }
        finally { SetBusy(false); }
    }

    /// <summary>지우는 동안에는 누르지 못하게 한다.</summary>
    private void SetBusy(bool busy) { _upscaleTempBusy = busy; OnPropertyChanged(nameof(CanDeleteUpscaleTemp)); }

    /// <summary>디스크에 적힌 바이트를 읽을 수 있게 적는다 — 1GB 이상은 GB로, 그 아래는 MB로.</summary>
    internal static string FormatBytes(long bytes) => bytes >= 1L << 30 ? $"{bytes / (double)(1L << 30):F1} GB" : $"{Math.Max(0, bytes) / PixelBudgetText.BytesPerMegabyte} MB";

    public bool IsAutomatic
    {
        get => _isAutomatic;
        // IsManual and Summary are derived from this flag, so both are raised only when the value
        // really changes.
        set { if (SetProperty(ref _isAutomatic, value)) { OnPropertyChanged(nameof(IsManual)); OnPropertyChanged(nameof(Summary)); } }
    }

    public bool IsManual => !_isAutomatic;

    public double Megabytes
    {
        get => _megabytes;
        // NaN is ignored so the summary and the rounding in SelectedMegabytes never see it.
        set { if (double.IsNaN(value) || !SetProperty(ref _megabytes, value)) return; OnPropertyChanged(nameof(Summary)); }
    }

    public static double Minimum => MinimumMegabytes;
    public static double Maximum => MaximumMegabytes;
    public static double Step => StepMegabytes;

    public string AutomaticText => $"설치된 메모리의 1/8 을 씁니다. 이 기기에서는 {_automaticBytes / PixelBudgetText.BytesPerMegabyte}MB 입니다.";

    public string Summary => PixelBudgetText.Describe(EffectiveBytes);

    /// <summary>
    /// Zero is the stored marker for automatic. A manual value is rounded to whole MB, for example
    /// 511.6 becomes 512.
    /// </summary>
    public int SelectedMegabytes => _isAutomatic ? 0 : (int)Math.Round(_megabytes);

    /// <summary>실제로 적용될 바이트 — 자동이면 자동 상한, 아니면 고른 MB.</summary>
    private long EffectiveBytes => _isAutomatic ? _automaticBytes : PixelBudgetText.BytesOf((int)Math.Round(_megabytes));

    /// <summary>비우면 기본 위치를 쓴다.</summary>
    public string UpscaleWorkRoot { get => _upscaleWorkRoot; set { if (SetProperty(ref _upscaleWorkRoot, value ?? string.Empty)) OnPropertyChanged(nameof(UpscaleWorkRootText)); } }

    /// <summary>작업 폴더가 어디로 가는지 적는다.</summary>
    public string UpscaleWorkRootText
    {
        get
        {
            // A root made only of whitespace counts as empty and falls back to the default
            // location.
            if (!string.IsNullOrWhiteSpace(_upscaleWorkRoot))
                return $"이 폴더를 씁니다: {UpscalePaths.ResolveRoot(_upscaleWorkRoot)} — 없거나 만들 수 없으면 업스케일이 이유를 적고 멈춥니다.";
            return $"기본 자리를 씁니다: {UpscalePaths.DefaultRoot}";
        }
    }

    /// <summary>작업 폴더에 대한 알림 글.</summary>
    public string UpscaleWorkRootNotice { get => _upscaleWorkRootNotice; set => SetProperty(ref _upscaleWorkRootNotice, value ?? string.Empty); }

    /// <summary>비워 보일 기본 자리 — 공백을 권하지 않고 그대로 적어준다(값은 비워 저장).</summary>
    public static string UpscaleWorkRootPlaceholder => UpscalePaths.DefaultRoot;
}
