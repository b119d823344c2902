/*
 * Builds an upscaled copy of an archive without touching the source. TryExtract copies each image
 * entry to "in" under a numbered name and records where the PNG result and the final file go in
 * "out". TryReencode turns a PNG result into jpg or webp for items that need it. TryAssemble
 * re-reads the source archive and writes a new zip, swapping finished images in by entry name and
 * copying every other entry unchanged. Cleanup then deletes the work directory. Caught failures
 * come back as false or null plus a reason string.
 */
using System.Globalization;
using System.IO.Compression;
using XView.Abstractions;
using XView.Core.Sources;
using SharpCompress.Common;
using SkiaSharp;

namespace XView.App.Upscale;

/// <summary>
/// EntryName is the path inside the source archive; OutputEntryName is that path with the chosen
/// extension; OutputPath is the PNG result; FinalPath is the file TryAssemble reads.
/// </summary>
internal sealed record ZipUpscaleItem(
	string EntryName,
	string OutputEntryName,
	string SourcePath,
	string OutputPath,
	string FinalPath)
{
	/// <summary>
	/// For png, FinalPath equals OutputPath, so only jpg or webp need re-encoding, e.g.
	/// out/00003.png becomes out/00003.jpg.
	/// </summary>
	internal bool NeedsReencode =>
		!string.Equals(OutputPath, FinalPath, StringComparison.OrdinalIgnoreCase);
}

internal sealed record ZipUpscalePlan(
	string WorkDirectory,
	IReadOnlyList<ZipUpscaleItem> Items);

/// <summary>
/// ZIP 업스케일은 원본 이미지만 임시 폴더로 풉니다.
/// 원본 zip은 수정하지 않고 새 zip을 만듭니다.
/// </summary>
internal static class ZipUpscaleWorkspace
{
	private static readonly DateTimeOffset ZipTimeMinimum =
		new(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
	private static readonly DateTimeOffset ZipTimeMaximum =
		new(2107, 12, 31, 23, 59, 58, TimeSpan.Zero);

	internal static ZipUpscalePlan? TryExtract(
		string archivePath,
		string workDirectory,
		string outputFormat,
		out string? reason)
	{
		reason = null;
		// A null or unknown format falls back to "png".
		var format = NormalizeFormat(outputFormat);
		var inputRoot = Path.Combine(workDirectory, "in");
		var outputRoot = Path.Combine(workDirectory, "out");
		try
		{
			Directory.CreateDirectory(inputRoot);
			Directory.CreateDirectory(outputRoot);

			var items = new List<ZipUpscaleItem>();
			var index = 0;
			foreach (var entry in ArchiveEntryReader.Enumerate(archivePath))
			{
				if (!IsImageEntry(entry))
					continue;
				var extension = Path.GetExtension(entry.Name);
				// Working files are named by image index, zero-padded to five digits. For example,
				// the fourth image becomes in/00003 plus its extension, so names with folders or
				// repeated base names cannot collide.
				var id = index.ToString("D5", CultureInfo.InvariantCulture);
				var sourcePath = Path.Combine(inputRoot, id + extension);
				// The output path is always PNG; other formats get a separate final path that
				// TryReencode fills.
				var outputPath = Path.Combine(outputRoot, id + ".png");
				var finalPath = format == "png"
					? outputPath
					: Path.Combine(outputRoot, id + "." + format);
				// The index grows only for image entries, so ids stay dense.
				index++;
				using var source = entry.Open();
				using var destination = File.Create(sourcePath);
				source.CopyTo(destination);
				// Only the extension changes in the new entry name, e.g. "ch1/p01.webp" with jpg
				// gives "ch1/p01.jpg".
				items.Add(new ZipUpscaleItem(
					entry.Name,
					Path.ChangeExtension(entry.Name, format),
					sourcePath,
					outputPath,
					finalPath));
			}
			if (items.Count == 0)
			{
				reason = "이 책에는 업스케일할 그림이 없습니다.";
				return null;
			}
			return new ZipUpscalePlan(workDirectory, items);
		}
		catch (Exception ex) when (ex is InvalidDataException or SharpCompressException)
		{
			// Malformed-archive errors get a prefix; file system errors below pass their message
			// as is, and other exceptions propagate.
			reason = "책을 읽지 못했습니다: " + ex.Message;
			return null;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			reason = ex.Message;
			return null;
		}
	}

	internal static bool TryAssemble(
		string archivePath,
		ZipUpscalePlan plan,
		string outputArchivePath,
		UpscaleArchiveCompression compression,
		out string? reason)
	{
		ArgumentNullException.ThrowIfNull(plan);
		reason = null;
		var compressionLevel = CompressionLevelFor(compression);
		var upscaled = new Dictionary<string, ZipUpscaleItem>(StringComparer.Ordinal);
		foreach (var item in plan.Items)
		{
			// Every planned result must exist before anything is written, so a partial run never
			// yields an archive.
			if (!File.Exists(item.FinalPath))
			{
				reason = "'" + item.EntryName + "' 의 업스케일 결과가 없어 책을 짜지 않았습니다.";
				return false;
			}
			upscaled[item.EntryName] = item;
		}

		var directory = Path.GetDirectoryName(outputArchivePath);
		try
		{
			if (!string.IsNullOrEmpty(directory))
				Directory.CreateDirectory(directory);
			using var destination = File.Create(outputArchivePath);
			using var archive = new ZipArchive(destination, ZipArchiveMode.Create);
			// Re-enumerating the source keeps its entry order and its non-image entries.
			foreach (var source in ArchiveEntryReader.Enumerate(archivePath))
			{
				var replacement = upscaled.TryGetValue(source.Name, out var item);
				var destinationEntry = archive.CreateEntry(
					replacement ? item!.OutputEntryName : source.Name,
					compressionLevel);
				destinationEntry.LastWriteTime = ClampZipTime(source.LastWrite);
				// Directory entries are recreated with a timestamp but no content.
				if (source.IsDirectory)
					continue;
				using var output = destinationEntry.Open();
				if (replacement)
				{
					using var enlarged = File.OpenRead(item!.FinalPath);
					enlarged.CopyTo(output);
				}
				else
				{
					using var original = source.Open();
					original.CopyTo(output);
				}
			}
			return true;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
			or InvalidDataException or SharpCompressException)
		{
			// The archive and stream are already disposed when the catch runs, so the partial file
			// can be deleted.
			DeleteQuietly(outputArchivePath);
			reason = ex.Message;
			return false;
		}
	}

	/// <summary>
	/// Converts the engine's PNG at OutputPath into the chosen format at FinalPath, at the given
	/// quality (50–100). Only items whose NeedsReencode is true need this.
	/// </summary>
	internal static bool TryReencode(ZipUpscaleItem item, int quality, out string? reason)
	{
		ArgumentNullException.ThrowIfNull(item);
		reason = null;
		// Any final extension other than .webp is encoded as JPEG.
		var format = string.Equals(Path.GetExtension(item.FinalPath), ".webp", StringComparison.OrdinalIgnoreCase)
			? SKEncodedImageFormat.Webp
			: SKEncodedImageFormat.Jpeg;
		try
		{
			using var bitmap = SKBitmap.Decode(item.OutputPath);
			if (bitmap is null)
			{
				reason = "'" + item.EntryName + "' 의 업스케일 결과를 읽지 못했습니다.";
				return false;
			}
			// The stream is closed in its own block so that a failed encode's file can be deleted
			// afterwards.
			using (var output = File.Create(item.FinalPath))
			{
				if (bitmap.Encode(output, format, quality))
					return true;
			}
			DeleteQuietly(item.FinalPath);
			reason = "'" + item.EntryName + "' 를 " + format + " 로 바꾸지 못했습니다.";
			return false;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			DeleteQuietly(item.FinalPath);
			reason = ex.Message;
			return false;
		}
	}

	internal static void Cleanup(ZipUpscalePlan plan)
	{
		ArgumentNullException.ThrowIfNull(plan);
		try
		{
			if (Directory.Exists(plan.WorkDirectory))
				Directory.Delete(plan.WorkDirectory, recursive: true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// 임시 파일은 OS 정리에 맡기고, 성공한 새 책을 실패로 바꾸지는 않습니다.
		}
	}

	internal static CompressionLevel CompressionLevelFor(UpscaleArchiveCompression compression)
	{
		// Any value not listed maps to Optimal.
		return compression switch
		{
			UpscaleArchiveCompression.Fastest => CompressionLevel.Fastest,
			UpscaleArchiveCompression.Smallest => CompressionLevel.SmallestSize,
			_ => CompressionLevel.Optimal,
		};
	}

	private static bool IsImageEntry(ArchiveSourceEntry entry)
	{
		// Backslashes become '/' before classification; directory flags and trailing slashes both
		// exclude an entry.
		var normalized = entry.Name.Replace('\\', '/');
		return !entry.IsDirectory
			&& !entry.Name.EndsWith('/')
			&& !ImageEntryClassifier.IsExcludedPath(normalized.AsSpan())
			&& ImageEntryClassifier.IsImageName(normalized.AsSpan());
	}

	private static DateTimeOffset ClampZipTime(DateTimeOffset value)
	{
		// ZIP 시각 필드는 1980~2107년 범위만 담을 수 있습니다.
		if (value < ZipTimeMinimum)
			return ZipTimeMinimum;
		return value > ZipTimeMaximum ? ZipTimeMaximum : value;
	}

	private static string NormalizeFormat(string value) =>
		value?.Trim().ToLowerInvariant() switch
		{
			"jpg" or "jpeg" => "jpg",
			"webp" => "webp",
			_ => "png",
		};

	/// <summary>
	/// Delete errors are swallowed so they never replace the reason already being reported.
	/// </summary>
	private static void DeleteQuietly(string path)
	{
		try
		{
			if (File.Exists(path))
				File.Delete(path);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
		}
	}
}
