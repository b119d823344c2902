using System.Numerics;

namespace XView.Core.Memory;

/// <summary>
/// 풀 크기 단계. <see cref="Count"/> 단계가 4 KiB부터 64 MiB까지 이어진다.<para>
/// 2의 거듭제곱 하나(계열)를 4단계로 나눈다: 계열 2^e의 단계 g(0,1,2,3)는 2^e(1+g/4)다.
/// 그래서 이웃한 두 단계의 비는 많아야 1.25배다.</para><para>
/// 이 파일은 그 숫자를 쓰는 유일한 장소다.</para></summary>
internal static class SizeClass
{
    /// <summary>단계가 시작하는 지수다(4 KiB).</summary>
    private const int MinExponent = 12;

    /// <summary>단계가 끝나는 지수다(64 MiB).</summary>
    private const int MaxExponent = 26;

    /// <summary>계열(2의 거듭제곱) 하나 안의 단계 수다.</summary>
    private const int QuartersPerOctave = 4;

    /// <summary>하한(4 KiB)이다.</summary>
    internal const long MinClassBytes = 1L << MinExponent;

    /// <summary>상한(64 MiB)이다. 이보다 큰 요청은 풀 대상이 아니다.</summary>
    internal const long MaxClassBytes = 1L << MaxExponent;

    /// <summary>풀 대상이 아닌 크기를 나타내는 색인이다.</summary>
    internal const int NotPooled = -1;


    /// <summary>단계 표의 길이다 — 1 + (MaxExponent − MinExponent)×4 = 57.</summary>
    internal const int Count = 1 + (MaxExponent - MinExponent) * QuartersPerOctave;


    /// <summary>바이트 수를 그 수를 담는 가장 작은 단계로 올림한다. 상한보다 큰 요청은 <see cref="NotPooled"/>다.<para>
    /// 최상위 비트 위치가 지수, 그 아래 4분의 1 단위 올림이 단계다. 하한 이하는 단계 0으로 온다.
    /// 단계 크기와 정확히 같은 값은 그 단계로 온다.</para></summary>
    internal static int IndexOf(long byteCount)
    {
        // Zero or negative sizes throw. Sizes above the cap are reported as not pooled rather than
        // rejected.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(byteCount);
        if (byteCount > MaxClassBytes)
        {
            return NotPooled;
        }
        // Everything up to 4 KiB shares class 0, so a 1-byte request gets a 4096-byte buffer.
        if (byteCount <= MinClassBytes)
        {
            return 0;
        }

        int e = BitOperations.Log2((ulong)byteCount); // 최상위 비트 위치
        long power = 1L << e;
        long quarter = power >> 2; // ≥ 2^(MinExponent-2)이니 0이 아니다
        // This rounds up to the next quarter of the octave. Example: 5000 gives e=12,
        // quarter=1024, gamma=(904+1023)/1024=1, so the class holds 5120 bytes.
        int gamma = (int)((byteCount - power + quarter - 1) / quarter); // (b - 2^e) / 2^(e-2)의 올림
        // Values just under the next power of two round up to a full octave. Example: 8191 gives
        // gamma=4, which becomes e=13, gamma=0, so the class holds 8192 bytes.
        if (gamma == QuartersPerOctave)
        {
            e++;
            gamma = 0;
        }
        // Exactly 64 MiB gives e=26 and gamma=0, which is index 56, the last slot.
        return (e - MinExponent) * QuartersPerOctave + gamma; // byteCount <= MaxClassBytes이니 <= Count - 1
    }

    /// <summary>단계의 크기(바이트 수)다.</summary>
    internal static long BytesOf(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Count);
        int e = MinExponent + index / QuartersPerOctave;
        int gamma = index % QuartersPerOctave;
        long power = 1L << e;
        // This is the inverse of IndexOf. For every class size s, IndexOf(s) maps back to the same
        // index.
        return power + gamma * (power >> 2);
    }
}
