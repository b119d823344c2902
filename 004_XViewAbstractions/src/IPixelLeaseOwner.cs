namespace XView.Abstractions;

/// <summary>픽셀 임대를 반환받는 소유자다.</summary>
public interface IPixelLeaseOwner
{
    /// <summary>
    /// The token lets the owner reject a release for a slot that has already been reused.
    /// </summary>
    void ReleaseLease(int slot, int token);
}
