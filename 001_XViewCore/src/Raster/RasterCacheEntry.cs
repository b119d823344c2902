namespace XView.Core.Raster;

/// 캐시 폴더에 있는 파일 하나 — 이름, 크기, 마지막으로 쓰인 시각.
public readonly record struct RasterCacheEntry(string Name, long Bytes, DateTimeOffset LastUsedUtc);
