namespace XView.App.Translate;

internal enum TranslateJobState
{
    /// <summary>
    /// The body was not parseable JSON, or carried no state. Distinct from
    /// <see cref="Done"/>, which means the body arrived and named an outcome.
    /// </summary>
    Unknown,
    /// <summary>
    /// Queued and Running are not yet final; Done, Error and Cancelled end the job.
    /// </summary>
    Queued,
    Running,
    Done,
    Error,
    Cancelled,
}
