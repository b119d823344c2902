using System.Diagnostics;
using System.Globalization;
using System.Text;
using XView.Abstractions;

namespace XView.Core.Memory;

/// <summary>
/// 대여된 PixelBuffer의 장부 — 반납 시 슬랩 정보를 되찾고, 반납되지 않은 버퍼를 보고한다.
/// 모든 접근은 내부 잠금으로 직렬화한다.
/// </summary>
internal sealed class RentRegistry
{
    /// <summary>
    /// Keys are buffer instances, so records are found by the buffer object that was lent out.
    /// </summary>
    private readonly Dictionary<PixelBuffer, RentRecord> _records;
    private readonly Lock _gate = new();

    internal RentRegistry(int capacityHint) => _records = new(capacityHint);

    internal int Count
    {
        get
        {
            using var scope = _gate.EnterScope();
            return _records.Count;
        }
    }

    /// <summary>대여를 기록한다.</summary>
    internal void Add(PixelBuffer buffer, in RentRecord record)
    {
        using var scope = _gate.EnterScope();
        // Dictionary.Add throws on a duplicate key; the same buffer instance cannot be recorded
        // twice.
        _records.Add(buffer, record);
    }

    /// <summary>대여 기록을 꺼내 지운다. 기록이 없으면 false.</summary>
    internal bool TryRemove(PixelBuffer buffer, out RentRecord record)
    {
        using var scope = _gate.EnterScope();
        return _records.Remove(buffer, out record);
    }

    /// <summary>반납되지 않은 버퍼의 목록(없으면 빈 문자열).</summary>
    internal string Describe()
    {
        using var scope = _gate.EnterScope();
        if (_records.Count == 0)
            return string.Empty;

        var sb = new StringBuilder();
        sb.Append(CultureInfo.InvariantCulture, $"미반납 버퍼 {_records.Count}개:");
        foreach (var kv in _records)
        {
            sb.Append(CultureInfo.InvariantCulture, $"\n  {kv.Key.Width}x{kv.Key.Height} ({kv.Value.ByteLength} bytes)");
            // A null call site means no stack trace was captured for this rental.
            sb.Append(kv.Value.Site is null
                ? " — 대여 지점 추적이 꺼져 있다 (Debug 빌드에서 다시 실행할 것)"
                : "\n" + kv.Value.Site);
        }

        return sb.ToString();
    }

    /// <summary>대여 한 건 — 슬랩 포인터, 크기 등급(-1 = 등급 없음), 슬랩·요청 바이트, 대여 지점.</summary>
    internal readonly record struct RentRecord(nint Pointer, int ClassIndex, long SlabBytes, long ByteLength, StackTrace? Site);
}
