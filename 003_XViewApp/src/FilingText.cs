/*
 * Korean messages for the filing flow: one switch for a filing attempt's outcome, one for undoing
 * a filing, and one for progress. Each outcome or phase not listed falls to a generic sentence.
 * The undo switch reuses the same FilingOutcome values with undo meanings. NameCollision there
 * means the original spot is taken. Most undo failures also say the record is kept, so the undo
 * can be tried again.
 */
using System.Globalization;
using System.IO;
using XView.Core.Filing;

namespace XView.App;

/// <summary>
/// Korean names for a filing attempt's outcome — the reason stated plainly, not a
/// blank bubble.
/// </summary>
internal static class FilingText
{
	internal static string Describe(in FilingResult result)
	{
		// Filed shows just the file name of the destination; a null DestinationPath becomes an
		// empty string rather than throwing.
		return result.Outcome switch
		{
			FilingOutcome.Filed => string.Create(CultureInfo.CurrentCulture, $"정리했습니다: {Path.GetFileName(result.DestinationPath ?? string.Empty)}"),
			FilingOutcome.Skipped => "같은 이름이 이미 있어 건너뛰었습니다.",
			FilingOutcome.Canceled => "정리를 취소했습니다. 원본은 그대로입니다.",
			FilingOutcome.NothingToUndo => "되돌릴 것이 없습니다.",
			FilingOutcome.NotTheOpenBook => "지금 열려 있는 책이 아니라 옮기지 않았습니다.",
			FilingOutcome.SourceMissing => "원본을 찾지 못했습니다.",
			FilingOutcome.SourceLocked => "다른 프로그램이 파일을 잡고 있어 옮기지 못했습니다.",
			FilingOutcome.DestinationNotConfigured => "정리할 폴더가 아직 없습니다. 설정에서 먼저 지정해 주세요.",
			FilingOutcome.DestinationMissing => "정리할 폴더가 없습니다.",
			FilingOutcome.DestinationNotADirectory => "정리할 폴더 자리에 파일이 있습니다.",
			FilingOutcome.DestinationInvalid => "정리할 폴더 경로가 올바르지 않습니다.",
			FilingOutcome.DestinationSameAsSource => "이미 그 폴더에 있습니다.",
			FilingOutcome.NameCollision => "같은 이름이 이미 있습니다.",
			FilingOutcome.PathTooLong => "경로가 너무 깁니다.",
			FilingOutcome.PermissionDenied => "권한이 없어 옮기지 못했습니다.",
			FilingOutcome.ReadOnlyMedia => "쓰기 금지 매체라 옮기지 못했습니다.",
			FilingOutcome.DiskFull => "대상 볼륨에 공간이 없습니다.",
			FilingOutcome.VerificationFailed => "복사본이 원본과 달라 원본을 지우지 않았습니다.",
			FilingOutcome.CopiedButSourceRemains => "옮겼지만 원본이 남았습니다. 원본을 지우지 못했습니다.",
			_ => "정리하지 못했습니다.",
		};
	}

	/// <summary>
	/// Filed here means the undo succeeded, and the message names the file from DestinationPath.
	/// Outcomes not listed, such as DiskFull, fall to the fallback, which says the record remains.
	/// </summary>
	internal static string DescribeUndo(in FilingResult result)
	{
		return result.Outcome switch
		{
			FilingOutcome.Filed => string.Create(CultureInfo.CurrentCulture, $"되돌렸습니다: {Path.GetFileName(result.DestinationPath ?? string.Empty)}"),
			FilingOutcome.NothingToUndo => "되돌릴 것이 없습니다.",
			FilingOutcome.SourceMissing => "옮겨 둔 파일이 그 자리에 없어 되돌리지 못했습니다. 기록은 남아 있습니다.",
			FilingOutcome.NameCollision => "원래 자리를 다른 파일이 차지하고 있어 되돌리지 못했습니다. 덮어쓰지 않았습니다.",
			FilingOutcome.DestinationMissing => "원래 폴더가 없어 되돌리지 못했습니다. 기록은 남아 있습니다.",
			FilingOutcome.DestinationInvalid => "기록된 원래 경로가 올바르지 않아 되돌리지 못했습니다.",
			FilingOutcome.SourceLocked => "다른 프로그램이 파일을 잡고 있어 되돌리지 못했습니다. 기록은 남아 있습니다.",
			FilingOutcome.PermissionDenied => "권한이 없어 되돌리지 못했습니다. 기록은 남아 있습니다.",
			FilingOutcome.Canceled => "되돌리기를 취소했습니다. 파일은 그대로입니다.",
			_ => "되돌리지 못했습니다. 기록은 남아 있습니다.",
		};
	}

	/// <summary>
	/// Fraction is printed with P0 in the current culture, so 0.437 rounds to 44 percent. Any phase
	/// other than the three named shows the preparation text.
	/// </summary>
	internal static string Describe(in FilingProgress progress)
	{
		return progress.Phase switch
		{
			FilingPhase.Copying => string.Create(CultureInfo.CurrentCulture, $"정리 중… 복사 {progress.Fraction:P0}"),
			FilingPhase.Verifying => "정리 중… 검증",
			FilingPhase.Finishing => "정리 중… 마무리",
			_ => "정리 중… 준비",
		};
	}
}
