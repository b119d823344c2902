namespace XView.Abstractions;

/// <summary>화면 방향 해석에 쓰는 EXIF 값이다.</summary>
public enum ImageOrientation
{
    /// <summary>
    /// The numbers match the EXIF Orientation tag values, from 1 to 8.
    /// </summary>
    Normal = 1,
    FlipHorizontal = 2,
    Rotate180 = 3,
    FlipVertical = 4,
    Transpose = 5,
    Rotate90 = 6,
    Transverse = 7,
    Rotate270 = 8
}
