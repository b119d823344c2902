using XView.Abstractions;

namespace XView.Render.Viewport;

/// <summary>
/// EXIF 가로세로 보정과 사용자 회전·반전의 합성 — 표현 방식을 바꾸지 않고 값만 더한다.
///
/// 각 변환을 (쿼터턴 · 거울 여부) 쌍으로 보면 합성은 군 연산이 된다:
///   (a₁,m₁) ∘ (a₂,m₂) = (a₁ + (m₁ ? −a₂ : a₂), m₁ ≠ m₂)
/// 상하 반전(180° + 가로 반전)처럼 두 변환이 겹치는 경우도 하나의 변환으로 나온다.
/// </summary>
public static class OrientationMath
{
    /// <summary>
    /// EXIF 방위와 사용자 방위를 디코더가 한 번에 적용할 최종 방위로 합성한다 — outer(사용자) ∘ inner(EXIF).
    /// </summary>
    public static ImageOrientation Compose(ImageOrientation exif, UserOrientation user)
    {
        // The EXIF transform is the inner one, so it is applied to the pixels first and the user
        // transform is composed on the outside.
        Decompose(exif, out int exifTurn, out bool exifMirror);

        // 상하 반전 = 180° 회전 + 가로 반전 — 가로·상하 반전이 함께면 거울은 상쇄된다.
        int flipTurn = user.FlipVertical ? 2 : 0;
        // A vertical flip is a half turn plus a horizontal mirror, so with both flips set the two
        // mirrors cancel and only the half turn remains.
        bool flipMirror = user.FlipHorizontal ^ user.FlipVertical;
        // The flip is the outer transform over the user's turn, matching the rule that the turn is
        // applied before the flips.
        Combine(flipTurn, flipMirror, (int)user.Turn, false, out int userTurn, out bool userMirror);
        Combine(userTurn, userMirror, exifTurn, exifMirror, out int turn, out bool mirror);

        return Recompose(turn, mirror);
    }

    /// <summary>방위가 가로·세로를 맞바꾸는지(EXIF 5~8).</summary>
    public static bool SwapsAxes(ImageOrientation orientation) => (int)orientation >= (int)ImageOrientation.Transpose;

    /// <summary>(쿼터턴, 거울) 두 개의 합성 — 바깥 변환이 거울이면 안쪽 회전 방향이 뒤집힌다.</summary>
    private static void Combine(int outerTurn, bool outerMirror, int innerTurn, bool innerMirror, out int turn, out bool mirror)
    {
        // A mirrored outer transform reverses the direction of the inner turn, so the inner
        // quarter turns are subtracted. For example, outer (0, mirror) over inner (1, none) gives
        // turn −1, which normalises to 3, and the result is mirrored.
        int combined = outerTurn + (outerMirror ? -innerTurn : innerTurn);
        // C# % keeps the sign of the dividend, so 4 is added before the second % to bring −1..−3
        // into 0..3.
        turn = ((combined % 4) + 4) % 4;
        mirror = outerMirror ^ innerMirror;
    }

    /// <summary>
    /// This table must stay the exact inverse of Recompose, or Compose stops round-tripping plain
    /// EXIF values.
    /// </summary>
    private static void Decompose(ImageOrientation orientation, out int turn, out bool mirror)
    {
        switch (orientation)
        {
            case ImageOrientation.FlipHorizontal: turn = 0; mirror = true; break;
            case ImageOrientation.Rotate180: turn = 2; mirror = false; break;
            case ImageOrientation.FlipVertical: turn = 2; mirror = true; break;
            case ImageOrientation.Transpose: turn = 3; mirror = true; break;
            case ImageOrientation.Rotate90: turn = 1; mirror = false; break;
            case ImageOrientation.Transverse: turn = 1; mirror = true; break;
            case ImageOrientation.Rotate270: turn = 3; mirror = false; break;
            default: turn = 0; mirror = false; break;   // Normal 및 알 수 없는 값(보정 없음)
        }
    }

    /// <summary>(쿼터턴, 거울) 값을 EXIF 방위로 — <see cref="Decompose"/>의 역.</summary>
    private static ImageOrientation Recompose(int turn, bool mirror)
    {
        if (mirror)
        {
            return turn switch
            {
                1 => ImageOrientation.Transverse,
                2 => ImageOrientation.FlipVertical,
                3 => ImageOrientation.Transpose,
                _ => ImageOrientation.FlipHorizontal,
            };
        }
        return turn switch
        {
            1 => ImageOrientation.Rotate90,
            2 => ImageOrientation.Rotate180,
            3 => ImageOrientation.Rotate270,
            _ => ImageOrientation.Normal,
        };
    }
}
