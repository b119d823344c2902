using BitMiracle.LibTiff.Classic;

namespace XView.Core.Codecs;

/// <summary>
/// libtiff 의 기본 처리기는 경고와 오류를 콘솔에 쓴다. 이 처리기는 아무것도 쓰지 않는다:
/// 실패는 호출한 쪽이 반환값(null, false)으로 받는다.
/// </summary>
internal sealed class TiffQuietErrorHandler : TiffErrorHandler
{
    private static int _installed;

    /// <summary>처리기를 한 번만 설치한다. 여러 번 불러도 된다.</summary>
    public static void Install()
    {
        if (Interlocked.Exchange(ref _installed, 1) == 0)
        {
            Tiff.SetErrorHandler(new TiffQuietErrorHandler());
        }
    }

    public override void ErrorHandler(Tiff tif, string method, string format, params object[] args)
    {
    }

    public override void ErrorHandlerExt(Tiff tif, object clientData, string method, string format, params object[] args)
    {
    }

    public override void WarningHandler(Tiff tif, string method, string format, params object[] args)
    {
    }

    public override void WarningHandlerExt(Tiff tif, object clientData, string method, string format, params object[] args)
    {
    }
}
