namespace XView.Abstractions;

/// <summary>준비 진행률이다. BookReadiness 로 이어진다.</summary>
public readonly record struct PrepareProgress(int PagesReady, int PagesTotal, long BytesDone, long BytesTotal);
