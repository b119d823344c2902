/*
 * Keeps open archive objects for one file so that repeated entry reads do not reopen it. Rent
 * takes an idle reader or opens a new one through ArchiveReaderFactory. Return parks the reader
 * again, or disposes it when the pool is closed or already full. Each PooledArchiveReader indexes
 * its entries by normalized key once, then reads one entry through ArchiveEntryReader, either a
 * prefix or the whole body under a size cap. Results come back as ArchiveReadOutcome.
 */
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Readers;
using XView.Abstractions;

namespace XView.Core.Archives;

/// <summary>
/// 한 압축 파일의 라이브러리 리더를 재사용하는 풀. 리더는 스레드 안전하지 않으므로 빌린 동안 한 스레드만 쓴다.
/// 대기 수는 생성 시 정한 상한으로 묶고, 초과분은 닫고 버린다.
/// </summary>
internal sealed class ArchiveReaderPool : IDisposable
{
    private readonly ArchiveFormat _format;
    private readonly string _path;
    private readonly OpenOptions _options;
    private readonly int _maxIdle;
    /// <summary>
    /// Mirrors the bag's size so the cap can be checked without counting the bag. It is lowered
    /// after each TryTake and raised by Return before an Add.
    /// </summary>
    private int _idleCount;

    private readonly System.Collections.Concurrent.ConcurrentBag<PooledArchiveReader> _idle =
        new();

    private int _disposed;

    public ArchiveReaderPool(ArchiveFormat format, string path, in OpenOptions options, int maxIdle)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxIdle);

        _format = format;
        _path = path;
        _options = options;
        _maxIdle = maxIdle;
    }

    /// <summary>대기 리더를 꺼내거나 새로 연다. 반환할 때까지 단일 스레드가 쥔다.</summary>
    public PooledArchiveReader Rent()
    {
        if (_idle.TryTake(out var reader))
        {
            Interlocked.Decrement(ref _idleCount);
            return reader;
        }

        return new PooledArchiveReader(ArchiveReaderFactory.Open(_format, _path, in _options));
    }

    /// <summary>리더를 되돌린다. 풀이 닫혔거나 대기 수 상한이면 닫고 버린다.</summary>
    public void Return(PooledArchiveReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // The increment reserves a slot before the reader is added, and it is undone when it
        // overshoots. For example, with maxIdle 2 and two idle readers, a third Return lifts the
        // count to 3, drops it back to 2 and disposes the reader.
        if (Volatile.Read(ref _disposed) != 0 || Interlocked.Increment(ref _idleCount) > _maxIdle)
        {
            Interlocked.Decrement(ref _idleCount);
            reader.Dispose();
            return;
        }

        _idle.Add(reader);
    }

    public void Dispose()
    {
        // The flag is set before draining, so a Return that reads it afterwards disposes its
        // reader instead of putting it back in the bag.
        Interlocked.Exchange(ref _disposed, 1);

        while (_idle.TryTake(out var reader))
        {
            reader.Dispose();
        }
    }
}

/// <summary>
/// 단일 스레드에서만 쓰는 라이브러리 리더 래퍼. 키별 <see cref="IArchiveEntry"/> 를 캐시해 MoveToNextEntry 의
/// 순방향 전제를 피하고, <see cref="IArchiveEntry.OpenEntryStream"/> 으로 항목만 판독한다.
/// </summary>
internal sealed class PooledArchiveReader : IDisposable
{
    private readonly IArchive _archive;
    private readonly Dictionary<string, IArchiveEntry> _byKey;

    public PooledArchiveReader(IArchive ownedArchive)
    {
        ArgumentNullException.ThrowIfNull(ownedArchive);
        _archive = ownedArchive;

        _byKey = new Dictionary<string, IArchiveEntry>(StringComparer.Ordinal);
        // Only non-directory entries with a non-empty key are indexed, so asking for anything else
        // yields NotFound. TryAdd keeps the first entry when two keys collide after slash
        // normalization.
        foreach (var entry in ownedArchive.Entries)
        {
            var key = entry.Key;
            if (key is { Length: > 0 } && !entry.IsDirectory)
            {
                _byKey.TryAdd(key.Replace('\\', '/'), entry);
            }
        }
    }

    public ArchiveReadOutcome Read(string key, int maxBytes, long maxEntryBytes, CancellationToken ct)
    {
        if (!_byKey.TryGetValue(key, out var entry))
        {
            return ArchiveReadOutcome.Failed(SourceError.NotFound);
        }

        if (entry.IsEncrypted)
        {
            // 암호는 바이트를 풀기 전에 검출된다
            return ArchiveReadOutcome.Failed(SourceError.PasswordRequired);
        }

        // The entry stream is disposed once its bytes have been copied into the outcome's buffer.
        using var stream = entry.OpenEntryStream();

        // A positive maxBytes reads just that prefix. Zero or less reads the whole entry and
        // passes the library's size, so a negative (unknown) size takes the growing-buffer path
        // capped by maxEntryBytes.
        return maxBytes > 0
            ? ArchiveEntryReader.ReadPrefix(stream, maxBytes, ct)
            : ArchiveEntryReader.ReadAll(stream, entry.Size, maxEntryBytes, ct);
    }

    public void Dispose() => _archive.Dispose();
}

/// <summary>바이트 판독의 결과.</summary>
internal readonly record struct ArchiveReadOutcome
{
    private ArchiveReadOutcome(byte[]? buffer, int length, SourceError error)
    {
        Buffer = buffer;
        Length = length;
        Error = error;
    }

    public byte[]? Buffer { get; }

    public int Length { get; }

    public SourceError Error { get; }

    public bool IsSuccess => Error == SourceError.None;

    public static ArchiveReadOutcome Success(byte[] buffer, int length)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        return new ArchiveReadOutcome(buffer, length, SourceError.None);
    }

    public static ArchiveReadOutcome Failed(SourceError error)
    {
        // Rejecting None here means IsSuccess holds only for results built by Success, which
        // always carry a non-null Buffer.
        if (error == SourceError.None)
        {
            throw new ArgumentOutOfRangeException(nameof(error), "실패 결과에 None 을 쓸 수 없다.");
        }

        return new ArchiveReadOutcome(null, 0, error);
    }
}
