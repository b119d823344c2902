namespace XView.Abstractions;

/// <summary>리더의 현재 탐색 성격이다.</summary>
public enum NavigationIntent
{
    /// <summary>
    /// Lets the provider choose which pages to load first based on how the reader is moving.
    /// </summary>
    Idle,
    StepForward,
    StepBackward,
    Scroll,
    Jump
}
