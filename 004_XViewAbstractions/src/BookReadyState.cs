namespace XView.Abstractions;

/// <summary>책 준비 진행 결과다.</summary>
public enum BookReadyState
{
    /// <summary>
    /// Ready and Failed are end states, while Preparing means the book is still being prepared.
    /// </summary>
    Ready,
    Preparing,
    Failed
}
