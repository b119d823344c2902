namespace XView.Render.Layout;

/// <summary>
/// A placement of one or two pages during a layout pass, as content indices.
/// Purely structural: it carries no geometry, so the same pairing decides
/// <c>Layout(...)</c> and the index-only <c>PairContaining</c>.
/// </summary>
public readonly record struct PagePair(int First, int Second)
{
    /// <summary>A pair holding no second page (a single page).</summary>
    public static PagePair Solo(int index) => new(index, -1);

    /// <summary>
    /// Any negative partner counts as solo, so Solo's -1 and every other negative index all read as
    /// a single page.
    /// </summary>
    public bool IsSolo => Second < 0;

    public int Count => IsSolo ? 1 : 2;

    /// <summary>
    /// A solo pair never matches -1 as a real index, because callers only search for page indices
    /// checked to be in range.
    /// </summary>
    public bool Contains(int index) => First == index || Second == index;
}
