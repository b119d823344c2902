namespace XView.App.Compare;

/// <summary>
/// The file chosen to stand beside the current page: how it was found, its name (the dropped
/// file's or the archive entry's) and where it lies on disk, or why none was found.
/// </summary>
public sealed record ComparePartner(ComparePartnerMatchKind MatchKind, string Name, string Path, string? Failure)
{
    public bool IsSuccess => Failure is null;

    public static ComparePartner Found(ComparePartnerMatchKind kind, string name, string path) => new(kind, name, path, null);

    public static ComparePartner NotFound(string failure) => new(ComparePartnerMatchKind.None, string.Empty, string.Empty, failure);
}
