namespace XView.App.Upscale;

/// <summary>
/// Which local models this machine has already shown it cannot run.
///
/// A model the device refused is remembered so it is not tried again on every attempt;
/// it is forgotten once a run of that model succeeds, which shows the driver or the
/// hardware changed and makes asking again correct.
/// </summary>
internal static class LocalModelSupportMemo
{
    /// <summary>
    /// A new remembered set; what is handed in is never mutated, so the caller can
    /// compare the result with the sequence it gave to decide whether to save.
    /// </summary>
    internal static IReadOnlyList<string> Update(
        IReadOnlyList<string> remembered,
        IReadOnlyList<(string ModelId, UpscaleResult Outcome)> completed)
    {
        ArgumentNullException.ThrowIfNull(remembered);
        ArgumentNullException.ThrowIfNull(completed);

        // Ordinal, case-insensitive, and appended: the list reads in the order refusals
        // were first seen.
        var result = new List<string>(remembered);

        // Outcomes apply in order: refusal then success for one model in a batch leaves it
        // cleared, while success then refusal leaves it remembered.
        foreach (var (modelId, outcome) in completed)
        {
            // A blank id neither adds an entry nor clears one.
            if (string.IsNullOrWhiteSpace(modelId))
            {
                continue;
            }

            // Looked up once before either branch, so each outcome changes the list at most once.
            var known = result.FindIndex(name => string.Equals(name, modelId, StringComparison.OrdinalIgnoreCase));

            // Any other failure, cancellation included, leaves the list as it was; it says nothing
            // about whether the device can hold the model.
            if (outcome.Error == UpscaleError.ModelRejectedByGpu)
            {
                // The device's answer is the same every run, so the first one is the
                // whole story — re-recording it is a write with no new information.
                if (known < 0)
                {
                    result.Add(modelId);
                }
            }
            else if (outcome.IsSuccess && known >= 0)
            {
                // Without this a model that was refused once would be refused forever.
                result.RemoveAt(known);
            }
        }

        return result;
    }

    /// <summary>
    /// Membership by name, ordinal, case-insensitive — the same rule
    /// <see cref="Update"/> adds and clears by, so a remembered name can always be
    /// found again.
    /// </summary>
    internal static bool IsKnownUnsupported(IReadOnlyList<string> remembered, string modelId)
    {
        ArgumentNullException.ThrowIfNull(remembered);

        foreach (var candidate in remembered)
        {
            // A null modelId matches only a null entry and never throws.
            if (string.Equals(candidate, modelId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
