namespace XView.Core.Library;

/// <summary>
/// Why a neighborhood could not be returned. <c>None</c> is itself a useful answer, because
/// "empty, and here is why" is kept distinct from "empty, and nothing worth saying".
/// </summary>
public enum NeighborhoodError
{
    /// <summary>
    /// An empty result with None means the folder simply had nothing to offer.
    /// </summary>
    None,
    InvalidPath,
    DirectoryNotFound,
    AccessDenied,
    IoFailure,
}
