namespace XView.Core.Raster;

/// <summary>
/// 띠 하나의 픽셀과 그 자리 — 첫 줄(<c>Top</c>)과 줄 수(<c>Rows</c>).
/// </summary>
internal readonly record struct BandSlot(byte[]? Pixels, int Top, int Rows);
