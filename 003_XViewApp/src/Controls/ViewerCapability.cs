namespace XView.App.Controls;

/// <summary>
///     열린 컨텐츠로 어떤 일을 할 수 없는지, 그 까닭을 정하는 판정식.
/// </summary>
internal static class ViewerCapability
{
    /// <summary>
    ///     할 수 없을 때 붙이는 이유 글귀들.
    /// </summary>
    internal const string NothingOpen = "열린 파일이 없습니다";

    internal const string RotateNotOnRaster = "거대 이미지는 아직 회전을 지원하지 않습니다";

    internal const string MultiPageNotOnRaster = "거대 이미지 한 장에는 여러 장 보기가 없습니다";

    internal const string MultiPageNeedsTwoPages = "쪽이 한 장뿐이라 여러 장을 놓을 수 없습니다";

    internal const string RecompressNeedsTiff = "TIFF 한 장만 다시 압축합니다";

    /// <summary>
    ///     TIFF 다시 압축이 받아들이지 않을 때 쓰는 글귀.
    /// </summary>
    /// <param name="hasContent">열린 사진이 하나라도 있는가.</param>
    /// <param name="isRaster">거대 이미지인가.</param>
    /// <param name="isTiffFile">TIFF 한 장인가.</param>
    public static string? RecompressBlockedReason(bool hasContent, bool isRaster, bool isTiffFile)
    {
        // Content is checked first. Raster content passes even when it is not a TIFF. Only
        // non-raster, non-TIFF content gets RecompressNeedsTiff.
        return !hasContent ? NothingOpen
               : isRaster || isTiffFile ? null
               : RecompressNeedsTiff;
    }

    /// <summary>
    ///     회전이 받아들이지 않을 때 쓰는 글귀.
    /// </summary>
    /// <param name="hasContent">열린 사진이 하나라도 있는가.</param>
    /// <param name="isRaster">거대 이미지인가.</param>
    public static string? RotateBlockedReason(bool hasContent, bool isRaster)
    {
        return !hasContent ? NothingOpen
               : isRaster ? RotateNotOnRaster
               : null;
    }

    /// <summary>
    ///     여러 장 보기가 받아들이지 않을 때 쓰는 글귀.
    /// </summary>
    /// <param name="isRaster">거대 이미지인가.</param>
    /// <param name="pageCount">들어 있는 사진의 쪽수.</param>
    public static string? MultiPageBlockedReason(bool isRaster, int pageCount)
    {
        // Raster is checked before the page count, so raster content reports the raster reason
        // even with zero pages. A count of zero or less counts as nothing open, and exactly one
        // page is too few.
        return isRaster ? MultiPageNotOnRaster
               : pageCount <= 0 ? NothingOpen
               : pageCount == 1 ? MultiPageNeedsTwoPages
               : null;
    }

    /// <summary>
    ///     제목에 이유를 덧붙인다.
    /// </summary>
    /// <param name="label">원래 제목.</param>
    /// <param name="reason">못 하는 까닭. <c>null</c>이면 원래 제목을 그대로 돌려 준다.</param>
    public static string Describe(string label, string? reason)
    {
        // With RotateNotOnRaster, for example, the label becomes the label plus " — " plus that
        // reason. A null reason leaves the label unchanged.
        return reason is null ? label : label + " — " + reason;
    }
}
