using Velopack;

namespace XView.App.Update;

/// <summary>
/// feed에 새 판을 묻는 일. I/O는 스레드 풀에서 돕니다.
/// </summary>
internal sealed class UpdateInquiry
{
	private readonly string _feedAddress;

	/// <param name="feedAddress">업데이트 feed 주소.</param>
	internal UpdateInquiry(string feedAddress)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(feedAddress);
		_feedAddress = feedAddress;
	}

	/// <summary>
	/// 새 판이 있으면 판을 돌려주고, 없으면 null. 설치(Velopack)로 된 판이
	/// 아니면 feed를 아예 바라보지 않고 null.
	/// </summary>
	internal Task<UpdateInstallation?> AskAsync(
		CancellationToken cancellationToken)
	{
		// Task.Run keeps the UpdateManager setup and feed I/O off the UI thread.
		return Task.Run(() => AskCoreAsync(cancellationToken), cancellationToken);
	}

	private async Task<UpdateInstallation?> AskCoreAsync(
		CancellationToken cancellationToken)
	{
		var feed = new UpdateManager(_feedAddress);
		// When the app runs without a Velopack install, such as from a development build, the feed
		// is never contacted.
		if (!feed.IsInstalled)
			return null;
		cancellationToken.ThrowIfCancellationRequested();
		var offer = await feed.CheckForUpdatesAsync().ConfigureAwait(false);
		// The same manager is passed on so the download uses the feed that found the offer.
		return offer is null ? null : new UpdateInstallation(feed, offer);
	}
}

/// <summary>
/// 새 판이 있다는 것을 안 확인. 내려받기도 여기서 시작합니다.
/// </summary>
internal sealed class UpdateInstallation
{
	private readonly UpdateManager _feed;
	private readonly UpdateInfo _offer;

	internal UpdateInstallation(UpdateManager feed, UpdateInfo offer)
	{
		_feed = feed;
		_offer = offer;
	}

	/// <summary>내려받을 판.</summary>
	internal string Version => _offer.TargetFullRelease.Version.ToString();

	/// <summary>
	/// 파일을 내려받습니다. <paramref name="progress"/>에는 0..100이 옵니다.
	/// 설치는 시작하지 않습니다.
	/// </summary>
	internal Task InstallAsync(Action<int> progress, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(progress);
		// Only downloads; applying the update is left to a later restart.
		return Task.Run(() => _feed.DownloadUpdatesAsync(_offer, progress, cancellationToken), cancellationToken);
	}
}
