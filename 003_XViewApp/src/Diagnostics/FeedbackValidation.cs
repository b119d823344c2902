/*
 * Checks a feedback draft in a fixed order (message length, missing log, image count, then
 * emptiness) and returns the first failure with its user-facing error, or a valid submission with
 * the trimmed message and its upload kind.
 */
namespace XView.App.Diagnostics;

/// <summary>Carries one image selected for a feedback submission.</summary>
internal readonly record struct FeedbackImageAttachment(string Path, string Name, long Bytes);

/// <summary>Carries a bounded feedback draft and normalizes its diagnostic-log choice.</summary>
internal readonly record struct FeedbackSubmission(
	bool IsValid,
	string? UserMessage,
	FeedbackUploadKind UploadKind,
	string? Error)
{
	private const int MaximumMessageLength = 10_000;

	/// <summary>Creates a submission whose validity and upload kind are explicit.</summary>
	internal static FeedbackSubmission Create(
		string? message,
		bool includeLog,
		bool criticalLaunch,
		bool attachmentAvailable,
		int imageCount = 0)
	{
		// A whitespace-only message becomes null, so it counts as absent in the emptiness check
		// below.
		string? normalized = string.IsNullOrWhiteSpace(message) ? null : message.Trim();

		// The length is measured after trimming; a null message compares false and passes.
		if (normalized?.Length > MaximumMessageLength)
			return new(false, null, FeedbackUploadKind.FeedbackOnly, "의견은 10,000자 이하여야 합니다.");

		if (includeLog && !attachmentAvailable)
			return new(false, normalized, FeedbackUploadKind.FeedbackOnly, "선택한 진단 로그를 찾을 수 없습니다.");

		if (imageCount is < 0 or > 3)
			return new(false, normalized, FeedbackUploadKind.FeedbackOnly, "이미지는 최대 3개까지 선택할 수 있습니다.");

		// The critical-launch flag matters only when a log is included; for example, includeLog
		// true with criticalLaunch true gives CriticalLog.
		FeedbackUploadKind uploadKind = !includeLog ? FeedbackUploadKind.FeedbackOnly
			: criticalLaunch ? FeedbackUploadKind.CriticalLog
			: FeedbackUploadKind.DiagnosticLog;

		// A draft is rejected as empty only when it has no text, no log and no images.
		if (normalized is null && uploadKind == FeedbackUploadKind.FeedbackOnly && imageCount == 0)
			return new(false, null, uploadKind, "보낼 의견을 입력하거나 진단 로그 또는 이미지를 선택해 주세요.");

		return new(true, normalized, uploadKind, null);
	}
}
