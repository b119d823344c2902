/*
 * Turns duplicate-scan and sweep outcomes from the core library into Korean status text. Scan
 * errors, sweep errors and progress phases each map through a switch expression, and any value not
 * listed falls to a generic sentence. A finished scan with no matches reports the examined count,
 * plus the unreadable count when there is one. A sweep result is summed up by the private
 * overload, which picks trash or permanent wording and an eviction note, then adds the failure
 * count and the first failure's name and reason.
 */
using System;
using System.Globalization;

using CoreDuplicates = XView.Core.Duplicates;

namespace XView.App;

internal static class DuplicateText
{
	internal static string Describe(CoreDuplicates.DuplicateScanError error)
	{
		// Enum values not named here, including any added later, get the generic "could not
		// finish" message.
		return error switch
		{
			CoreDuplicates.DuplicateScanError.InvalidPath => "폴더 경로가 올바르지 않습니다.",
			CoreDuplicates.DuplicateScanError.DirectoryNotFound => "그 폴더가 이제 없습니다.",
			CoreDuplicates.DuplicateScanError.AccessDenied => "권한이 없어 폴더를 읽지 못했습니다.",
			CoreDuplicates.DuplicateScanError.IoFailure => "폴더를 읽는 중 오류가 났습니다. 네트워크 드라이브면 연결을 확인하세요.",
			_ => "중복 검사를 마치지 못했습니다.",
		};
	}

	/// <summary>
	/// Hashing counts bytes, so Done and Total go through ByteText; every other phase counts files
	/// and prints them raw, as in "3/10".
	/// </summary>
	internal static string Describe(in CoreDuplicates.DuplicateScanProgress progress)
	{
		// Listing prints only Total. Any phase not listed, such as a final sweep phase, falls to
		// the last arm, which reports Done/Total as items processed.
		return progress.Phase switch
		{
			CoreDuplicates.DuplicateScanPhase.Listing => string.Create(CultureInfo.CurrentCulture, $"중복 검사: 아카이브 {progress.Total}개를 찾았습니다"),
			CoreDuplicates.DuplicateScanPhase.Screening => string.Create(CultureInfo.CurrentCulture, $"중복 검사: 후보 거르는 중 {progress.Done}/{progress.Total}"),
			CoreDuplicates.DuplicateScanPhase.Hashing => string.Create(CultureInfo.CurrentCulture, $"중복 검사: 내용 읽는 중 {ByteText.Describe(progress.Done)} / {ByteText.Describe(progress.Total)}"),
			CoreDuplicates.DuplicateScanPhase.Verifying => string.Create(CultureInfo.CurrentCulture, $"중복 정리: 지우기 전 대조 중 {progress.Done}/{progress.Total}"),
			_ => string.Create(CultureInfo.CurrentCulture, $"중복 정리: {progress.Done}/{progress.Total} 처리했습니다"),
		};
	}

	/// <summary>
	/// Names how many archives were set against each other when the scan
	/// finished with nothing to show.
	/// </summary>
	internal static string DescribeNothingFound(CoreDuplicates.DuplicateScanResult result)
	{
		ArgumentNullException.ThrowIfNull(result, "result");
		string text = string.Create(CultureInfo.CurrentCulture, $"아카이브 {result.FilesExamined}개를 봤지만 내용이 같은 파일은 없습니다.");
		// The second sentence is added only when something was skipped. For example, 40 examined
		// and 2 unreadable gives both sentences; 40 and 0 gives the first alone.
		if (result.FilesUnreadable != 0)
		{
			return string.Create(CultureInfo.CurrentCulture, $"{text} 읽지 못한 파일 {result.FilesUnreadable}개는 검사에서 빠졌습니다.");
		}
		return text;
	}

	internal static string Describe(CoreDuplicates.DuplicateSweepResult result)
	{
		ArgumentNullException.ThrowIfNull(result, "result");
		// Removed.Count is the number deleted. ToTrash chooses between trash and permanent
		// wording.
		string text = Describe(result.Removed.Count, result.ToTrash, result.BytesFreed, result.EvictedOlderItems);
		if (result.Failures.Count == 0)
		{
			return text;
		}
		// Only the first failure is named; the rest are counted. For example, with 3 failures the
		// text ends "3개는 남겨 두었습니다 — "name": reason".
		CoreDuplicates.DuplicateSweepFailure duplicateSweepFailure = result.Failures[0];
		return string.Create(CultureInfo.CurrentCulture, $"{text} {result.Failures.Count}개는 남겨 두었습니다 — \"{duplicateSweepFailure.RemoveName}\": {Describe(duplicateSweepFailure.Error)}");
	}

	private static string Describe(int deleted, bool recycled, long freed, bool evicted)
	{
		// Returns before the eviction note is built, so nothing about eviction is said when
		// nothing was deleted.
		if (deleted == 0)
		{
			return "한 개도 지우지 않았습니다.";
		}
		// The eviction note is appended only in the trash branch; the permanent-delete branch
		// below ignores it.
		string text = (evicted ? " 휴지통 한도를 넘어서, 먼저 들어 있던 항목은 밀려나 복원할 수 없습니다." : string.Empty);
		if (!recycled)
		{
			return string.Create(CultureInfo.CurrentCulture, $"{deleted}개를 완전히 지웠습니다 ({ByteText.Describe(freed)} 되찾음, 되돌릴 수 없습니다).");
		}
		return string.Create(CultureInfo.CurrentCulture, $"{deleted}개를 휴지통으로 보냈습니다 ({ByteText.Describe(freed)} 되찾음).{text}");
	}

	internal static string Describe(CoreDuplicates.DuplicateSweepError error)
	{
		// These fragments have no closing period because the sweep summary embeds them after a
		// quoted file name.
		return error switch
		{
			CoreDuplicates.DuplicateSweepError.ContentDiffers => "검사 뒤에 내용이 달라져서 지우지 않았습니다",
			CoreDuplicates.DuplicateSweepError.NotFound => "그 자리에 파일이 없습니다",
			CoreDuplicates.DuplicateSweepError.Locked => "다른 프로그램이 파일을 잡고 있습니다",
			CoreDuplicates.DuplicateSweepError.AccessDenied => "권한이 없습니다",
			CoreDuplicates.DuplicateSweepError.WouldBePermanent => "휴지통이 가득 차 지우지 않았습니다(영구 삭제가 될 뻔했습니다)",
			_ => "지우기가 실패했습니다",
		};
	}
}
