/*
 * Loads application settings from one JSON file, falling back first to a last-good backup and then
 * to normalized defaults, and saves them through an atomic file writer. LoadAsync calls ReadAsync,
 * which parses, migrates and normalizes in one pass and also returns the bytes it parsed. After a
 * successful read, those same bytes become the backup. If a read fails with an error, the broken
 * file is moved aside before the backup is tried, while a missing file is left alone. The report
 * records the status, the primary file's version, the quarantine path and the error.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace XView.App.Settings;

/// <summary>단일 설정 파일의 로드/저장 진입점이다.</summary>
public sealed class SettingsStore
{
    private readonly string _path;
    private readonly SettingsMigrator _migrator;

    public SettingsStore() : this(SettingsPaths.DefaultFilePath, SettingsMigrator.Default) { }

    public SettingsStore(string path, SettingsMigrator migrator)
    {
        // A blank or whitespace path is rejected here, so later file calls never receive one.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(migrator);
        _path = path;
        _migrator = migrator;
    }

    public string FilePath => _path;

    public async Task<SettingsLoadReport> LoadAsync(CancellationToken cancellationToken)
    {
        ReadAttempt primary = await ReadAsync(_path, cancellationToken).ConfigureAwait(false);
        if (primary.Settings is not null)
        {
            // The backup is captured from the exact bytes that parsed, not from a fresh read of
            // the file.
            await LastGoodBackup.CaptureAsync(_path, primary.Content, cancellationToken).ConfigureAwait(false);
            return new SettingsLoadReport(primary.Settings, SettingsLoadStatus.Loaded,
                primary.FileVersion, null, null);
        }

        // 손상은 보존한 채 격리하고 기본값으로 계속하는 것이 메인 창 차단보다 우선한다.
        string? quarantined = primary.Error is null ? null : CorruptFileQuarantine.MoveAside(_path);
        // The backup is read only after the primary file has been quarantined, and the report
        // keeps the primary's version and error.
        ReadAttempt backup = await ReadAsync(LastGoodBackup.PathFor(_path), cancellationToken)
            .ConfigureAwait(false);
        if (backup.Settings is not null)
        {
            return new SettingsLoadReport(backup.Settings, SettingsLoadStatus.RestoredFromBackup,
                primary.FileVersion, quarantined, primary.Error);
        }

        // No file at all gives NotFound, while a file that existed but failed to load gives
        // Recovered; both cases return normalized defaults.
        SettingsLoadStatus status = primary.Error is null
            ? SettingsLoadStatus.NotFound
            : SettingsLoadStatus.Recovered;
        return new SettingsLoadReport(SettingsNormalizer.Normalize(AppSettings.Default), status,
            primary.FileVersion, quarantined, primary.Error);
    }

    public Task SaveAsync(AppSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The atomic writer is handed a callback that serializes with the source-generated
        // context, so it never sees the settings type directly.
        return AtomicFileWriter.WriteAsync(
            _path,
            (stream, token) => JsonSerializer.SerializeAsync(stream, settings,
                AppSettingsJsonContext.Default.AppSettings, token),
            cancellationToken);
    }

    /// <remarks>
    /// 원본 바이트를 반드시 함께 돌려준다. 읽은 뒤에 파일을 또 읽으면 그 사이에 교체되어
    /// 손상본을 "마지막 정상" 백업으로 승격시킬 수 있기 때문이다.
    /// </remarks>
    private async Task<ReadAttempt> ReadAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return ReadAttempt.Missing;
        }

        // The version stays -1 if reading fails before it is known, which matches the value used
        // by Missing.
        int fileVersion = -1;
        try
        {
            // 버전을 먼저 읽어야 이전 스키마도 마이그레이션 경로를 탄다.
            byte[] content = await File.ReadAllBytesAsync(path, cancellationToken)
                .ConfigureAwait(false);
            var reader = new Utf8JsonReader(WithoutByteOrderMark(content));
            if (JsonNode.Parse(ref reader) is not JsonObject document)
            {
                throw new JsonException("설정 파일의 뿌리가 JSON 객체가 아니다.");
            }

            // The version is read before Migrate because Migrate changes the document in place.
            fileVersion = SettingsMigrator.ReadVersion(document);
            int migratedVersion = _migrator.Migrate(document);
            var settings = JsonSerializer.Deserialize(document,
                AppSettingsJsonContext.Default.AppSettings)
                ?? throw new JsonException("설정 파일이 null 로 역직렬화되었다.");
            // 버전이 없거나 낮은 문서도 현재 스키마의 값으로 돌려준다.
            settings = settings with { SchemaVersion = Math.Max(migratedVersion, AppSettings.CurrentSchemaVersion) };
            // Example: a document migrated to version 2 while the current version is 3 reports 3,
            // and a migrated version above the current one is kept.
            return new ReadAttempt(SettingsNormalizer.Normalize(settings), content, fileVersion, null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that it is never treated as a corrupt file and
            // quarantined.
            throw;
        }
        catch (Exception error) when (error is JsonException or NotSupportedException
            or IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // Only the listed exception types become an error result, and other exceptions
            // propagate. The content is empty, so nothing can be captured as a backup.
            return new ReadAttempt(null, ReadOnlyMemory<byte>.Empty, fileVersion, error);
        }
    }

    /// <remarks>
    /// UTF-8 BOM 이 붙은 파일을 파서에 넘기면 파일 전체가 실패한다. 사용자가 메모장으로
    /// 설정 파일을 연 뒤 저장만 해도 BOM 이 생길 수 있으므로 읽을 때 제거한다.
    /// </remarks>
    private static ReadOnlySpan<byte> WithoutByteOrderMark(ReadOnlySpan<byte> bytes) =>
        bytes.StartsWith(Encoding.UTF8.Preamble)
            ? bytes[Encoding.UTF8.Preamble.Length..]
            : bytes;

    private readonly record struct ReadAttempt(
        AppSettings? Settings, ReadOnlyMemory<byte> Content, int FileVersion, Exception? Error)
    {
        /// <summary>
        /// Both settings and error are null, which LoadAsync uses to skip quarantine and report
        /// NotFound.
        /// </summary>
        public static ReadAttempt Missing => new(null, ReadOnlyMemory<byte>.Empty, -1, null);
    }
}
