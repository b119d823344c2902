/*
 * Warm-up work for one neighbor: how many pages to decode, and the output byte cap.
 */
namespace XView.Core.Pipeline;

public readonly record struct NeighborWarmupRequest(
    NeighborBook Book,
    int PagesToDecode,
    long MaxOutputBytes);
