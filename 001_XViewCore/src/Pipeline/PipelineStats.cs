namespace XView.Core.Pipeline;

/// <summary>
/// The internal signal on which the viewport scheduler acts.
/// </summary>
internal readonly record struct PipelineStats(
	StageCost Decode,
	StageCost Read,
	double DecodeMsPerMegapixel,
	int InFlightCount,
	int QueuedCount,
	double WastedDecodeRatio,
	CacheLoad Cache,
	TimeSpan EwmaWindow) {
	internal static PipelineStats Empty => default;

	/// <summary>
	/// Work the scheduler still waits on, whether running or only queued.
	/// </summary>
	internal int OutstandingCount => InFlightCount + QueuedCount;

	/// <summary>
	/// Tail cost of one page, summing the read and decode p95 values.
	/// </summary>
	internal double PageTailCostMs => Decode.P95Ms + Read.P95Ms;
}
