/*
 * Failure reasons for translation; None, the zero default value, means no error.
 */
namespace XView.App.Translate;

/// <summary>The order matches <see cref="TranslateErrors.For"/>.</summary>
internal enum TranslateError
{
    None,
    InvalidConfiguration,
    SourceUnavailable,
    Unauthorized,
    Forbidden,
    Rejected,
    TooLarge,
    NotFound,
    ServerError,
    Unreachable,
    TimedOut,
    JobFailed,
    /// <summary>
    /// Spelled unlike TranslateJobState.Cancelled; the two enums are separate types.
    /// </summary>
    Canceled,
    InvalidResponse,
    WriteFailure,
}
