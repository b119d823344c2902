namespace XView.App;


/// <summary>진행 행이 들려주는 기다린 시간 문구.</summary>
internal static class OpeningText
{
    /// <summary>
    /// "N초 경과" / 60초 이상이면 "N분 M초 경과". 숫자는 현재 문화권으로 쓴다. 0 이하의 값은 0초로 들려준다.
    /// </summary>
    internal static string Waited(TimeSpan waited)
    {
        // Negative or zero spans print as 0초; fractions are truncated, so 59.9 s gives "59초 경과".
        var total = waited > TimeSpan.Zero ? (int)waited.TotalSeconds : 0;
        // Example: 125 seconds gives minutes 2 and seconds 5, "2분 5초 경과".
        var minutes = total / 60;
        var seconds = total % 60;
        return minutes > 0
            ? $"{minutes}분 {seconds}초 경과"
            : $"{seconds}초 경과";
    }
}
