namespace XView.App.Upscale;

/// <summary>한 모델이 만든 결과 파일 하나.</summary>
internal sealed record UpscaleComparisonResult(string ModelId, string Path);

/// <summary>
/// 원본과 모델별 결과 사이의 선택 상태. 창은 선택만 옮기고, 파일은 이 목록이 가리킨다.
/// </summary>
internal sealed class UpscaleComparison
{
    private readonly List<UpscaleComparisonResult> _results;

    internal UpscaleComparison(
        string originalPath,
        UpscaleComparisonResult[] results,
        bool canReplaceOriginal,
        int originalPageIndex,
        string archiveEntryName)
    {
        OriginalPath = originalPath;
        _results = new List<UpscaleComparisonResult>(results);
        CanReplaceOriginal = canReplaceOriginal;
        OriginalPageIndex = originalPageIndex;
        ArchiveEntryName = archiveEntryName ?? string.Empty;
    }

    internal string OriginalPath { get; }

    internal IReadOnlyList<UpscaleComparisonResult> Results => _results;

    internal bool CanReplaceOriginal { get; }

    internal int OriginalPageIndex { get; }

    internal string ArchiveEntryName { get; }

    internal int SelectedResultIndex { get; private set; }

    internal UpscaleComparisonResult? SelectedResult =>
        SelectedResultIndex >= 0 && SelectedResultIndex < _results.Count ? _results[SelectedResultIndex] : null;

    /// <summary>
    /// Steps to the next or previous result, wrapping at either end; with fewer than two results
    /// there is nowhere to move and null is returned.
    /// </summary>
    internal UpscaleComparisonResult? MoveResult(bool forward)
    {
        if (_results.Count < 2)
        {
            return null;
        }

        SelectedResultIndex = (SelectedResultIndex + (forward ? 1 : -1) + _results.Count) % _results.Count;
        return _results[SelectedResultIndex];
    }

    /// <summary>An index outside the list (the selector's -1 while it is cleared) changes nothing.</summary>
    internal UpscaleComparisonResult? SelectResult(int index)
    {
        if (index < 0 || index >= _results.Count)
        {
            return null;
        }

        SelectedResultIndex = index;
        return _results[index];
    }

    /// <summary>
    /// Drops the selected result and selects the one that took its place (or the new last one);
    /// null once no result is left.
    /// </summary>
    internal UpscaleComparisonResult? RemoveSelectedResult()
    {
        if (SelectedResult is null)
        {
            return null;
        }

        _results.RemoveAt(SelectedResultIndex);
        if (_results.Count == 0)
        {
            SelectedResultIndex = 0;
            return null;
        }

        SelectedResultIndex = Math.Min(SelectedResultIndex, _results.Count - 1);
        return _results[SelectedResultIndex];
    }
}
