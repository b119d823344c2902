namespace XView.Abstractions;

/// <summary><see cref="PageBytes"/>를 반환받는 소유자다.</summary>
public interface IPageBytesOwner
{
    /// <summary>
    /// Called once for each PageBytes that is disposed, and never for failure results.
    /// </summary>
    void Release(PageBytes bytes);
}
