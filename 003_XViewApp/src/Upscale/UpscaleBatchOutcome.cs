/*
 * Splits the per-model results of a run into successes and failures, keeping the given order in
 * each. Each success becomes a comparison entry holding the model id and its output path.
 * NothingSucceeded is true when no model succeeded.
 */
namespace XView.App.Upscale;

/// <summary>
/// 여러 모델을 돌린 끝: 성공한 결과(모델 순서 그대로)와 실패한 모델을 가른다.
/// </summary>
internal sealed class UpscaleBatchOutcome
{
    private UpscaleBatchOutcome(UpscaleComparisonResult[] results, (string ModelId, UpscaleResult Result)[] failures)
    {
        Results = results;
        Failures = failures;
    }

    internal UpscaleComparisonResult[] Results { get; }

    internal (string ModelId, UpscaleResult Result)[] Failures { get; }

    internal bool NothingSucceeded => Results.Length == 0;

    internal static UpscaleBatchOutcome From((string ModelId, UpscaleResult Result)[] completed)
    {
        ArgumentNullException.ThrowIfNull(completed);

        var results = completed
            .Where(static item => item.Result.IsSuccess)
            .Select(static item => new UpscaleComparisonResult(item.ModelId, item.Result.OutputPath!))
            .ToArray();
        // Uses the opposite test, so each model lands in exactly one list and Results.Length +
        // Failures.Length equals completed.Length.
        var failures = completed.Where(static item => !item.Result.IsSuccess).ToArray();
        return new UpscaleBatchOutcome(results, failures);
    }
}
