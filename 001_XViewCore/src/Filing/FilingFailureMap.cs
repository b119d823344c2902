namespace XView.Core.Filing;

/// <summary>
/// I/O 예외를 <see cref="FilingOutcome"/> 으로 옮긴다.
/// </summary>
internal static class FilingFailureMap
{
    /// <summary>
    /// The upper 16 bits that an HRESULT built from a Win32 error code carries.
    /// </summary>
    const int Win32Facility = unchecked((int)0x80070000); // FACILITY_WIN32
    const int FacilityMask = unchecked((int)0xFFFF0000);

    internal static FilingResult ToResult(Exception ex, string sourcePath, string targetPath) =>
        FilingResult.Fail(Classify(ex), sourcePath, targetPath, ex.Message);

    internal static FilingOutcome Classify(Exception ex) =>
        ex switch
        {
            // PathTooLongException 은 IOException 의 하위 타입이니 먼저 가른다.
            UnauthorizedAccessException => FilingOutcome.PermissionDenied,
            PathTooLongException => FilingOutcome.PathTooLong,
            FileNotFoundException => FilingOutcome.SourceMissing,
            DirectoryNotFoundException => FilingOutcome.DestinationMissing,
            IOException io => FromHResult(io.HResult),
            _ => FilingOutcome.IoFailure,
        };

    /// <summary>
    /// <c>IOException</c> 의 HResult 는 흔히 원래 Win32 오류 코드를 FACILITY_WIN32 로 감싼
    /// 형태다. 그것만 풀어 사용자 말로 옮기고, 다른 시설이거나 표에 없는 코드는
    /// <see cref="FilingOutcome.IoFailure"/> 다.
    /// </summary>
    internal static FilingOutcome FromHResult(int hresult)
    {
        // Example: 0x80070020 keeps the Win32 facility, and its low 16 bits, 32, map to
        // SourceLocked; any other facility is IoFailure.
        if ((hresult & FacilityMask) != Win32Facility)
            return FilingOutcome.IoFailure;

        return (hresult & 0xFFFF) switch
        {
            2 => FilingOutcome.SourceMissing,
            3 => FilingOutcome.DestinationMissing,
            5 => FilingOutcome.PermissionDenied,
            19 => FilingOutcome.ReadOnlyMedia,
            32 => FilingOutcome.SourceLocked,
            33 => FilingOutcome.SourceLocked,
            39 => FilingOutcome.DiskFull,
            80 => FilingOutcome.NameCollision,
            112 => FilingOutcome.DiskFull,
            183 => FilingOutcome.NameCollision,
            206 => FilingOutcome.PathTooLong,
            _ => FilingOutcome.IoFailure,
        };
    }
}
