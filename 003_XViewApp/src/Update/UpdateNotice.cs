/*
 * Holds the update status bar state that the view binds to: a download progress bar, a "new
 * version ready" notice and a download failure line, all derived from three fields.
 * ShowDownloading, ShowReady and ShowFailed are the only writers. Each returns early when its call
 * would change nothing. Otherwise it raises change notifications for every derived property it can
 * affect, so bound text and visibility stay in step.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using System.Globalization;

namespace XView.App.Update;

/// <summary>
/// 업데이트 흐름 표시줄 상태.
/// </summary>
public sealed class UpdateNotice : ObservableObject
{
	/// <summary>
	/// Sentinel stored in _percent while no download is shown; the getters test it as "_percent
	/// &lt; 0" or "&gt;= 0".
	/// </summary>
	private const int NotDownloading = -1;

	private string? _readyVersion;

	/// <summary>준비된 새 판. null이면 준비된 판 없음.</summary>
	public string? ReadyVersion => _readyVersion;

	/// <summary>내려받기 실패 여부.</summary>
	private bool _failed;

	private int _percent = NotDownloading;

	/// <summary>
	/// 다운로드 중의 진행률(0..100), 없으면 -1.
	/// </summary>
	public int DownloadPercent => _percent;

	/// <summary>진행 막대의 값(0..100). 안 내려받는 중은 0.</summary>
	public double DownloadValue => _percent < 0 ? 0 : _percent;

	/// <summary>다운로드 문구. 숫자는 고정 문화권으로 씁니다.</summary>
	public string DownloadText =>
		_percent >= 0
			? string.Create(CultureInfo.InvariantCulture, $"업데이트 다운로드 중 {_percent}%")
			: string.Empty;

	public Visibility DownloadVisibility =>
		_percent >= 0 ? Visibility.Visible : Visibility.Collapsed;

	public string NoticeText =>
		_readyVersion is null
			? string.Empty
			: "새 판 " + _readyVersion + " 준비됨 · 다시 시작하면 적용됩니다 · 바뀐 점은 적용 뒤 도움말 › 변경 사항";

	public Visibility NoticeVisibility =>
		_readyVersion is null ? Visibility.Collapsed : Visibility.Visible;

	public string FailureText =>
		_failed ? "업데이트 내려받기 실패 · 다음 실행에 다시 시도합니다" : string.Empty;

	public Visibility FailureVisibility =>
		_failed ? Visibility.Visible : Visibility.Collapsed;

	/// <summary>다운로드 진행률을 갱신합니다(UI 스레드).</summary>
	public void ShowDownloading(int percent)
	{
		// Once a version is ready, later progress reports are ignored, so the ready notice is not
		// replaced by a progress bar.
		if (_readyVersion is not null)
			return;
		var clamped = Math.Clamp(percent, 0, 100);
		// A repeated percentage with no failure showing raises no notifications.
		if (clamped == _percent && !_failed)
			return;
		_percent = clamped;
		// A new progress report clears an earlier failure, so the failure line hides again.
		_failed = false;
		OnPropertyChanged(nameof(DownloadPercent));
		OnPropertyChanged(nameof(DownloadValue));
		OnPropertyChanged(nameof(DownloadText));
		OnPropertyChanged(nameof(DownloadVisibility));
		OnPropertyChanged(nameof(FailureText));
		OnPropertyChanged(nameof(FailureVisibility));
	}

	/// <summary>새 판이 내려받혔다 — 표시줄로 알립니다(UI 스레드).</summary>
	public void ShowReady(string version)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(version);
		// Calling again with the same version (ordinal match) while nothing else is showing is a
		// no-op.
		if (string.Equals(_readyVersion, version, StringComparison.Ordinal)
			&& _percent == NotDownloading && !_failed)
			return;
		_readyVersion = version;
		// Becoming ready collapses both the progress bar and the failure line.
		_percent = NotDownloading;
		_failed = false;
		OnPropertyChanged(nameof(ReadyVersion));
		OnPropertyChanged(nameof(NoticeText));
		OnPropertyChanged(nameof(NoticeVisibility));
		OnPropertyChanged(nameof(DownloadPercent));
		OnPropertyChanged(nameof(DownloadValue));
		OnPropertyChanged(nameof(DownloadText));
		OnPropertyChanged(nameof(DownloadVisibility));
		OnPropertyChanged(nameof(FailureText));
		OnPropertyChanged(nameof(FailureVisibility));
	}

	/// <summary>내려받기 실패 — 다운로드 진행률을 접고 실패 표시줄로(UI 스레드).</summary>
	public void ShowFailed()
	{
		// Already failed with no progress showing, so there is nothing to update.
		if (_failed && _percent == NotDownloading)
			return;
		_failed = true;
		_percent = NotDownloading;
		OnPropertyChanged(nameof(DownloadPercent));
		OnPropertyChanged(nameof(DownloadValue));
		OnPropertyChanged(nameof(DownloadText));
		OnPropertyChanged(nameof(DownloadVisibility));
		OnPropertyChanged(nameof(FailureText));
		OnPropertyChanged(nameof(FailureVisibility));
	}
}
