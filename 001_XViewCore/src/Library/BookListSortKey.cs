namespace XView.Core.Library;

/// <summary>
/// One axis per header column, so a host's column header and its command menu cannot drift apart:
/// they name the same value.
/// </summary>
public enum BookListSortKey
{
    /// <summary>The order the listing was produced in. Never a column.</summary>
    Manual = 3,

    /// <summary>
    /// Manual is 3 and Name is 0, so Name is the zero default.
    /// </summary>
    Name = 0,
    Date,
    Size,
}
