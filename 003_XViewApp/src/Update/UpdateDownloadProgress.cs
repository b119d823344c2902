namespace XView.App.Update;

/// <summary>
/// 업데이트 다운로드의 진행률(0..100 정수)을 값이 바뀔 때만 알립니다.
/// 0도 보고합니다. 다운로드 시작을 막대에 알리는 칸입니다.
/// </summary>
internal sealed class UpdateDownloadProgress
{
	private readonly Action<int> _publish;
	/// <summary>
	/// Starts at -1 so the first report, even 0, always reaches the bar.
	/// </summary>
	private int _lastPercent = -1;

	internal UpdateDownloadProgress(Action<int> publish)
	{
		ArgumentNullException.ThrowIfNull(publish);
		_publish = publish;
	}

	internal void Report(int percent)
	{
		// Out-of-range values are clamped first, so 150 followed by 100 publishes only once.
		var clamped = Math.Clamp(percent, 0, 100);
		if (clamped == _lastPercent)
			return;
		_lastPercent = clamped;
		_publish(clamped);
	}
}
