namespace XView.Abstractions;

/// <summary>UI 스레드로 보내는 계약이다. 텍스처 소유권은 UI 스레드에 남는다.</summary>
public interface IDispatcher
{
    bool IsOnUIThread { get; }
    /// <summary>
    /// Queues work onto the UI thread, since that thread owns the textures.
    /// </summary>
    void Post(Action action);
}
