using XView.Abstractions;

namespace XView.Core.Pipeline;

/// <summary>
/// 단일 생성자(파이프라인 작업자 스레드) 다중 소비자(UI) 링.
/// 모든 접근은 내부 잠금으로 직렬화한다.
/// 가득 차면 가장 오래된 항목을 덮어쓰고 손실을 누적해 알린다 — <see cref="DroppedCount"/>를 갱신한다.
/// </summary>
internal sealed class ReadyEventRing
{
    private readonly PageReadyEvent[] _events;
    private readonly long[] _versions;
    private readonly Lock _gate = new();
    private long _version;
    private long _lastDroppedVersion;
    private long _droppedCount;
    private int _head;
    private int _count;

    internal ReadyEventRing(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _events = new PageReadyEvent[capacity];
        _versions = new long[capacity];
    }

    internal int Capacity => _events.Length;

    internal long Version => Interlocked.Read(ref _version);

    /// <summary>덮어써서 잃은 항목의 누계.</summary>
    internal long DroppedCount => Interlocked.Read(ref _droppedCount);

    /// <summary>
    /// 항목을 기록하고 새 버전을 돌려준다. 가득 차면 가장 오래된 항목을 덮어쓰고 손실을 센다.
    /// </summary>
    internal long Publish(in PageReadyEvent ready)
    {
        using var scope = _gate.EnterScope();

        if (_count == _events.Length)
        {
            // 가득 찼으니 반드시 한 칸 덮어쓴다(손실 1). _droppedCount를 함께 올린다.
            _lastDroppedVersion = _versions[_head];
            _head = (_head + 1) % _events.Length;
            _count--;
            _droppedCount++;
        }

        // Versions are shared with Bump, so published entries may skip numbers; Drain filters by
        // value, not by position.
        var version = _version + 1;
        var write = (_head + _count) % _events.Length;
        _events[write] = ready;
        _versions[write] = version;
        _count++;
        // Written under the lock but exchanged so the lock-free Version getter never sees a torn
        // 64-bit value.
        Interlocked.Exchange(ref _version, version);
        return version;
    }

    /// <summary>순서 의미 없는 마일스톤(속성 처리 완료 등)을 알린다 — 버퍼 항목 없이 버전만 올린다.</summary>
    internal long Bump()
    {
        using var scope = _gate.EnterScope();
        return Interlocked.Increment(ref _version);
    }

    /// <summary>
    /// <paramref name="sinceVersion"/> 이후 항목을 버퍼에 복사하고 그 수를 돌려준다. 스캔 시점의 버전을
    /// <paramref name="newVersion"/>에 담는다.
    /// 그 사이 항목이 덮였거나 버퍼가 모자라면 <paramref name="overflowed"/>가 참이다.
    /// </summary>
    internal int Drain(long sinceVersion, Span<PageReadyEvent> buffer, out long newVersion, out bool overflowed)
    {
        using var scope = _gate.EnterScope();

        newVersion = _version;
        // A reader whose last seen version is below the newest overwritten one has lost at least
        // one entry.
        overflowed = _lastDroppedVersion > sinceVersion;

        var written = 0;
        for (var i = 0; i < _count; i++)
        {
            var idx = (_head + i) % _events.Length;
            if (_versions[idx] <= sinceVersion)
                continue;

            // Stopping here leaves the rest unread; the caller still gets newVersion, so it must
            // resync rather than drain again from it.
            if (written >= buffer.Length)
            {
                // 버퍼보다 항목이 아직 많다 — 더는 담지 않는다.
                overflowed = true;
                break;
            }

            buffer[written++] = _events[idx];
        }

        return written;
    }

    internal void Clear()
    {
        using var scope = _gate.EnterScope();

        // Only the indices are reset; _version and _lastDroppedVersion keep climbing so older
        // cursors stay comparable.
        _head = 0;
        _count = 0;
    }
}
