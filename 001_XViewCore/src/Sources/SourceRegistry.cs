/*
 * Keeps factories in an array sorted by priority, rebuilt under a lock on each registration, and
 * opens a path by probing it once. The probe tells a directory from a file, whose first 512 bytes
 * it reads, or from a missing path. It then asks each factory in order whether it can open the
 * path. UnsupportedFormat moves on to the next factory; success or any other error ends the
 * search.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using XView.Abstractions;
using XView.Core.Zip;

namespace XView.Core.Sources;

/// <summary>
/// 열기 파사드다. 팩토리를 우선순위의 내림차순으로 묶어 첫 결과까지 부른다.
///
/// <para>순서는 등록 시 정렬해 두고 읽는다.</para>
/// </summary>
public sealed class SourceRegistry : ISourceRegistry
{
    private readonly Lock _gate = new();
    /// <summary>
    /// The array is replaced, never changed in place, so readers can take a snapshot without the
    /// lock.
    /// </summary>
    private RegisteredFactory[] _ordered = [];
    /// <summary>
    /// The sequence breaks ties between equal priorities and keeps registration order.
    /// </summary>
    private int _sequence;

    public void Register(IPageSourceFactory factory, int priority)
    {
        ArgumentNullException.ThrowIfNull(factory);

        using var scope = _gate.EnterScope();
        var next = new RegisteredFactory[_ordered.Length + 1];
        Array.Copy(_ordered, next, _ordered.Length);
        next[^1] = new RegisteredFactory(factory, priority, _sequence++);
        // The array is sorted again after each insert, so OpenCoreAsync can walk it straight
        // through.
        Array.Sort(next, CompareByPriority);
        Volatile.Write(ref _ordered, next);
    }

    /// <summary>
    /// The options are passed on by value because async methods cannot take in parameters.
    /// </summary>
    public ValueTask<OpenResult> OpenAsync(
        BookId id,
        string path,
        in OpenOptions options,
        CancellationToken ct)
        => OpenCoreAsync(id, path, options, ct);

    private static int CompareByPriority(RegisteredFactory left, RegisteredFactory right)
    {
        // 높은 우선순위가 앞이고, 같은 우선순위는 등록 순서를 지킨다.
        var byPriority = right.Priority.CompareTo(left.Priority);
        // A(100, seq 0), B(50, seq 1) and C(100, seq 2) sort as A, C, B.
        return byPriority != 0 ? byPriority : left.Sequence.CompareTo(right.Sequence);
    }

    private static bool CanOpen(IPageSourceFactory factory, string path, in HeaderProbe probe)
    {
        var probeForFactory = new SourceProbe
        {
            Path = path.AsSpan(),
            Header = probe.Bytes is null ? [] : probe.Bytes.AsSpan(0, probe.Length),
            IsDirectory = probe.IsDirectory,
            Length = probe.FileLength,
        };
        return factory.CanOpen(probeForFactory);
    }

    private async ValueTask<OpenResult> OpenCoreAsync(
        BookId id,
        string path,
        OpenOptions options,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        if (!id.IsValid)
            throw new ArgumentException("BookId 는 호출자가 할당해야 한다", nameof(id));

        ct.ThrowIfCancellationRequested();
        // The snapshot fixes the candidate list, so registrations made during this open are not
        // seen.
        var candidates = Volatile.Read(in _ordered);
        if (candidates.Length == 0)
            return OpenResult.Fail(OpenError.UnsupportedFormat, "등록된 팩토리가 없습니다");

        // A path that is neither a directory nor a file becomes NotFound without any factory being
        // asked.
        var probe = Directory.Exists(path)
            ? HeaderProbe.ForDirectory
            : File.Exists(path)
                ? await ReadHeaderProbeAsync(path, ct).ConfigureAwait(false)
                : HeaderProbe.Failed(OpenError.NotFound);

        if (probe.Error is not OpenError.None)
            return OpenResult.Fail(probe.Error, path);

        // UnsupportedFormat 은 다음 후보로 넘기고, 진단 사유는 마지막 실패에서도 남긴다.
        string? lastDetail = null;
        for (var slot = 0; slot < candidates.Length; slot++)
        {
            ct.ThrowIfCancellationRequested();
            var factory = candidates[slot].Factory;

            if (!CanOpen(factory, path, in probe)) continue;

            var opened = await factory.OpenAsync(id, path, in options, ct).ConfigureAwait(false);
            // An error such as Corrupt or AccessDenied stops the search at the first factory that
            // reports it.
            if (opened.IsSuccess || opened.Error is not OpenError.UnsupportedFormat)
                return opened;

            lastDetail = opened.Detail;
        }

        // If no factory accepted the probe, lastDetail stays null and the generic message is used.
        return OpenResult.Fail(OpenError.UnsupportedFormat, lastDetail ?? "열 수 있는 팩토리가 없습니다");
    }

    private static async ValueTask<HeaderProbe> ReadHeaderProbeAsync(string path, CancellationToken ct)
    {
        SafeFileHandle? handle = null;
        try
        {
            // The shared access modes let other processes keep writing to, or deleting, the file
            // during the probe.
            handle = File.OpenHandle(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                FileOptions.Asynchronous);
            var length = RandomAccess.GetLength(handle);

            var bytes = new byte[ProbeHeaderBytes];
            // For a 100-byte file the fill is capped at 100 bytes. The count actually read is what
            // HeaderProbe.Length records.
            var read = await OffsetBlockReader.FillAsync(
                handle,
                bytes.AsMemory(0, (int)Math.Min(ProbeHeaderBytes, length)),
                offset: 0,
                ct).ConfigureAwait(false);

            return new HeaderProbe(OpenError.None, bytes, read, length, IsDirectory: false);
        }
        catch (UnauthorizedAccessException) { return HeaderProbe.Failed(OpenError.AccessDenied); }
        catch (FileNotFoundException) { return HeaderProbe.Failed(OpenError.NotFound); }
        catch (DirectoryNotFoundException) { return HeaderProbe.Failed(OpenError.NotFound); }
        catch (IOException) { return HeaderProbe.Failed(OpenError.Corrupt); }
        finally
        {
            // The handle is closed on success and on every mapped failure.
            handle?.Dispose();
        }
    }

    /// <summary>헤더 조사의 입력 크기다.</summary>
    private const int ProbeHeaderBytes = 512;

    private readonly record struct RegisteredFactory(IPageSourceFactory Factory, int Priority, int Sequence);

    /// <param name="Length">읽혀 유효한 바이트 수다.</param>
    private readonly record struct HeaderProbe(
        OpenError Error,
        byte[]? Bytes,
        int Length,
        long FileLength,
        bool IsDirectory)
    {
        /// <summary>
        /// Directories and failed probes carry -1 as their file length.
        /// </summary>
        public static HeaderProbe ForDirectory => new(
            OpenError.None, Bytes: null, Length: 0, FileLength: -1, IsDirectory: true);

        public static HeaderProbe Failed(OpenError error) => new(
            error, Bytes: null, Length: 0, FileLength: -1, IsDirectory: false);
    }
}
