namespace XView.Abstractions;

/// <summary>헤더만 보고 형식을 고르는 함수다.</summary>
public delegate bool DecoderProbe(ReadOnlySpan<byte> header);
