namespace XView.App.Compare;

public static class DropZone
{
    // 화면 오른쪽 절반은 비교, 나머지는 열기다. 비교할 수 없거나 위치를 알 수 없으면 어느 영역이든 연다.
    public static DropAction Resolve(double x, double width, bool canCompare)
    {
        // A zero or negative width would make the midpoint meaningless, so it falls back to
        // opening.
        if (!canCompare || width <= 0 || double.IsNaN(x))
            return DropAction.Open;

        // The exact midpoint counts as compare: with width 800, x = 400 compares and x = 399.9
        // opens.
        return x >= width / 2 ? DropAction.Compare : DropAction.Open;
    }

    public static string Caption(DropAction action) => action == DropAction.Compare ? "비교" : "열기";
}
