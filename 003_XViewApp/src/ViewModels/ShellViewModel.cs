using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using XView.App.Rendering;
using XView.Render.Layout;

namespace XView.App.ViewModels;

/// <summary>창 제목과 상태바를 묶는 뷰 모델. 화면에는 책 영역만 남기고,
/// 페이지·모드·맞춤·방향·확대율·프레임 시간은 상태바에 흘려 보낸다.</summary>
public sealed partial class ShellViewModel : ObservableObject
{
    private string _title = "xview";
    private string _statusText = "파일을 끌어다 놓거나 Ctrl+O 를 누르세요.";

    /// <summary>빈 창의 안내문 — 열 수 있는 포맷과 조작키 나열. 책을 불러오면 <see cref="Apply"/> 가 숨긴다.</summary>
    private string _hintText = "CBZ · ZIP · 이미지 폴더를 여기에 끌어다 놓으세요\n" +
                               "Ctrl+O 열기 · ←/→ 넘김 · F 맞춤 · 1/2/3 뷰 모드 · R 읽기 방향";

    /// <summary>창 제목.</summary>
    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    /// <summary>하단 상태바에 흐르는 문구.</summary>
    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    /// <summary>빈 창의 안내문(파일을 여는 방법).</summary>
    public string HintText
    {
        get => _hintText;
        set => SetProperty(ref _hintText, value);
    }

    /// <summary>빈 창의 안내문 표시 여부 — 책이 올라오면 감춘다.</summary>
    private Visibility _hintVisibility;

    /// <summary>안내문 표시 여부(바인딩 전용).</summary>
    public Visibility HintVisibility
    {
        get => _hintVisibility;
        set => SetProperty(ref _hintVisibility, value);
    }

    /// <summary>프레임마다 <see cref="XView.App.Rendering.FrameStatus"/> 로 제목과 상태 문구를 갱신한다.
    /// 책 제목은 창 제목에, 페이지·모드·맞춤·방향 등은 상태바(<see cref="StatusText"/>)로 보낸다.</summary>
    public void Apply(in FrameStatus status)
    {
        // Hidden exactly when there is content, so the hint and the book never show together; the
        // default field value is Visible (zero).
        HintVisibility = status.HasContent ? Visibility.Collapsed : Visibility.Visible;
        if (!status.HasContent)
        {
            Title = "xview";
            // With no content the status line still tells a lost GPU device apart from an empty
            // window.
            StatusText = status.IsDeviceLost ? "GPU 디바이스를 복구하는 중…" : "열린 책이 없습니다.";
            return;
        }

        Title = $"{status.Title} — xview";
        // Raster frames report pixel size and progress instead of page position, mode and
        // direction.
        StatusText = status.IsRaster ? DescribeRaster(status) : DescribeBook(status);
    }

    /// <summary>렌더 결과와는 무관한 상태 문구를 놓을 때 쓴다.</summary>
    public void Report(string message) => StatusText = message;

    private static string DescribeBook(in FrameStatus status)
    {
        var culture = CultureInfo.CurrentCulture;
        return string.Create(culture,
               $"{status.CurrentIndex + 1} / {status.PageCount}" +
               $"   {status.Mode} · {status.Fit} · {status.Direction} · {status.ZoomPercent:0.#}%" +
               $"   {status.FrameMilliseconds:F1} ms");
    }

    private static string DescribeRaster(in FrameStatus status) =>
        $"{status.PageWidth} × {status.PageHeight}   {status.Fit} · {status.ZoomPercent:0.#}%" +
        $"   {DescribeProgress(status)}";

    private static string DescribeProgress(in FrameStatus status)
    {
        var culture = CultureInfo.CurrentCulture;
        // Progressive refinement counts only while steps remain; at step 0 or when step reaches
        // total the line falls through to reading or timing.
        if (status.PreviewStep > 0 && status.PreviewTotal > status.PreviewStep)
        {
            return string.Create(culture, $"정련 중 {status.PreviewStep}/{status.PreviewTotal}…");
        }

        return status.IsReading ? "읽는 중…" : string.Create(culture, $"{status.FrameMilliseconds:F1} ms");
    }
}
