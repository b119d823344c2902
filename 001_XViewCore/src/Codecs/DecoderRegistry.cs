using XView.Abstractions;

namespace XView.Core.Codecs;

/// <summary>
/// 디코더 목록이다. 우선순위의 내림차순으로 정렬해 두고, 헤더를 받아들이는 디코더만 돌려준다.
/// 지연 등록은 탐침이 헤더를 받아들일 때 처음 한 번만 만든다.
/// </summary>
public sealed class DecoderRegistry : IDecoderRegistry
{
    private readonly Lock _gate = new();
    private Entry[] _ordered = [];
    private int _sequence;

    public void Register(IImageDecoder decoder, int priority)
    {
        ArgumentNullException.ThrowIfNull(decoder);
        Add(new Entry(priority, 0, null, new Lazy<IImageDecoder>(decoder)));
    }

    public void RegisterLazy(string name, int priority, DecoderProbe probe, Func<IImageDecoder> factory)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(factory);
        Add(new Entry(priority, 0, probe, new Lazy<IImageDecoder>(factory, LazyThreadSafetyMode.ExecutionAndPublication)));
    }

    public int Resolve(ReadOnlySpan<byte> header, Span<IImageDecoder> candidates)
    {
        int written = 0;
        foreach (var entry in Volatile.Read(ref _ordered))
        {
            if (written == candidates.Length)
            {
                break;
            }

            if (entry.Accepts(header, out IImageDecoder? decoder))
            {
                candidates[written++] = decoder;
            }
        }

        return written;
    }

    public IImageDecoder? Resolve(ReadOnlySpan<byte> header)
    {
        foreach (var entry in Volatile.Read(ref _ordered))
        {
            if (entry.Accepts(header, out IImageDecoder? decoder))
            {
                return decoder;
            }
        }

        return null;
    }

    private void Add(Entry entry)
    {
        using var scope = _gate.EnterScope();
        // Copied on write and published with Volatile.Write, so Resolve reads without the lock.
        var next = new Entry[_ordered.Length + 1];
        Array.Copy(_ordered, next, _ordered.Length);
        next[^1] = entry with { Sequence = _sequence++ };
        // Higher priority first; equal priorities keep registration order (Array.Sort is unstable).
        Array.Sort(next, static (left, right) =>
            right.Priority != left.Priority
                ? right.Priority.CompareTo(left.Priority)
                : left.Sequence.CompareTo(right.Sequence));
        Volatile.Write(ref _ordered, next);
    }

    private sealed record Entry(int Priority, int Sequence, DecoderProbe? Probe, Lazy<IImageDecoder> Decoder)
    {
        public bool Accepts(ReadOnlySpan<byte> header, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IImageDecoder? decoder)
        {
            // A lazy decoder is built only once its probe has matched a header.
            if (Probe is not null && !Probe(header))
            {
                decoder = null;
                return false;
            }

            decoder = Decoder.Value;
            return decoder.CanDecode(header);
        }
    }
}
