namespace XView.Abstractions;

/// <summary>Quality constraints for a tier request.</summary>
public readonly record struct PageQuality(int TargetWidth, int TargetHeight, bool AllowLowerQuality);
