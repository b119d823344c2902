namespace XView.Render.Viewport;

/// <summary>
/// 사용자 회전·반전 — <c>Turn</c> → <c>FlipHorizontal</c>·<c>FlipVertical</c> 순서로 적용한다
/// (표시 좌표계: X 오른쪽 +, Y 아래쪽 +, <c>Turn.Clockwise90</c> = 시계 방향 90°).
///
/// 픽셀 버퍼를 재배치하지 않는 순수 값 타입이다 — 좌표 사상과 치수 환산만 한다.
/// </summary>
public readonly record struct UserOrientation(QuarterTurn Turn, bool FlipHorizontal, bool FlipVertical)
{
    /// <summary>보정 없음.</summary>
    public static UserOrientation None => default;

    /// <summary>회전만 있는 방위.</summary>
    public static UserOrientation Of(QuarterTurn turn) => new(turn, false, false);

    /// <summary>회전도 반전도 없는지.</summary>
    public bool IsIdentity => Turn == QuarterTurn.None && !FlipHorizontal && !FlipVertical;

    /// <summary>회전이 가로·세로를 맞바꾸는지(90°·270°) — <see cref="RotateExtent"/>의 성분을 뒤집는 기준.</summary>
    public bool SwapsAxes => (Turn & QuarterTurn.Clockwise90) != 0;

    /// <summary>시계 방향 90° 회전을 합성한 새 방위.</summary>
    public UserOrientation RotatedClockwise() => this with { Turn = Add(Turn, 1) };

    /// <summary>반시계 방향 90° 회전을 합성한 새 방위.</summary>
    public UserOrientation RotatedCounterClockwise() => this with { Turn = Add(Turn, 3) };

    /// <summary>180° 회전을 합성한 새 방위.</summary>
    public UserOrientation RotatedHalfTurn() => this with { Turn = Add(Turn, 2) };

    /// <summary>가로 반전을 토글한 새 방위.</summary>
    public UserOrientation WithHorizontalFlipToggled() => this with { FlipHorizontal = !FlipHorizontal };

    /// <summary>세로 반전을 토글한 새 방위.</summary>
    public UserOrientation WithVerticalFlipToggled() => this with { FlipVertical = !FlipVertical };

    /// <summary>
    /// 상자(가로·세로) 치수에 회전을 적용한 값 — 90°·270°면 가로·세로를 맞바꾼다.
    /// </summary>
    public void RotateExtent(float width, float height, out float rotatedWidth, out float rotatedHeight)
    {
        // Only 90° and 270° swap the axes, and flips never change the extent.
        rotatedWidth = SwapsAxes ? height : width;
        rotatedHeight = SwapsAxes ? width : height;
    }

    /// <summary>단위 상자(1×1)의 좌표를 방위를 적용한 위치로(회전 → 반전).</summary>
    public void MapUnitPoint(float x, float y, out float mappedX, out float mappedY)
        => MapPoint(x, y, 1f, 1f, out mappedX, out mappedY);

    /// <summary>크기가 (boxWidth, boxHeight)인 상자 안의 사각형이 방위를 적용한 뒤 차지하는 자리.</summary>
    public void MapRect(float x, float y, float width, float height,
                        float boxWidth, float boxHeight,
                        out float mappedX, out float mappedY, out float mappedWidth, out float mappedHeight)
    {
        // The two opposite corners are mapped separately because a turn or a flip can swap which
        // corner ends up top-left, so Min and Abs rebuild a positive rectangle.
        MapPoint(x, y, boxWidth, boxHeight, out float leftTopX, out float leftTopY);
        MapPoint(x + width, y + height, boxWidth, boxHeight, out float rightBottomX, out float rightBottomY);
        mappedX = System.MathF.Min(leftTopX, rightBottomX);
        mappedY = System.MathF.Min(leftTopY, rightBottomY);
        mappedWidth = System.MathF.Abs(rightBottomX - leftTopX);
        mappedHeight = System.MathF.Abs(rightBottomY - leftTopY);
    }

    /// <summary>
    /// 단위 상자 좌표를 방위 적용 전의 위치로 되돌린다(<see cref="MapUnitPoint"/>의 역: 반전 → 회전 역).
    /// </summary>
    public void UnmapUnitPoint(float x, float y, out float sourceX, out float sourceY)
    {
        float sourceUnitX = FlipHorizontal ? 1f - x : x;
        float sourceUnitY = FlipVertical ? 1f - y : y;
        // The inverse undoes the flips first and then the turns, reversing MapPoint's order. Each
        // pass undoes one clockwise quarter turn in the unit box.
        for (int step = (int)Turn; step > 0; step--)
        {
            (sourceUnitX, sourceUnitY) = (sourceUnitY, 1f - sourceUnitX); // 90° 시계 회전의 역
        }
        sourceX = sourceUnitX;
        sourceY = sourceUnitY;
    }

    /// <summary>
    /// Masking with &amp; 3 wraps the turn into 0..3, so adding 3 equals one counter-clockwise
    /// step. For example, None plus 3 gives 3, which is 270° clockwise.
    /// </summary>
    private static QuarterTurn Add(QuarterTurn turn, int quarters) => (QuarterTurn)(((int)turn + quarters) & 3);

    private void MapPoint(float x, float y, float boxWidth, float boxHeight, out float mappedX, out float mappedY)
    {
        float currentX = x, currentY = y;
        float areaWidth = boxWidth, areaHeight = boxHeight;
        // The box dimensions swap with every quarter turn, so each step's rotation uses the height
        // of the already rotated area.
        for (int step = (int)Turn; step > 0; step--)
        {
            (currentX, currentY) = (areaHeight - currentY, currentX); // 90° 시계 회전
            (areaWidth, areaHeight) = (areaHeight, areaWidth);
        }
        // The flips are applied after rotation and measured against the rotated box size.
        mappedX = FlipHorizontal ? areaWidth - currentX : currentX;
        mappedY = FlipVertical ? areaHeight - currentY : currentY;
    }
}
