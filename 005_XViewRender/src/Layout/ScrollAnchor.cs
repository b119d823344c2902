namespace XView.Render.Layout;

/// <summary>
/// The reader's position in the document, stated in document terms rather
/// than pixels. This is what survives a reflow between two view modes, where
/// none of the old positions mean anything.
///
/// <para><see cref="NormalizedOffset"/> is how far down the page the navigated
/// point sits, in <c>[0,1]</c>: <c>0</c> is the page's top edge.</para>
/// </summary>
public readonly record struct ScrollAnchor(int PageIndex, float NormalizedOffset)
{
    /// <summary>The very start of a document.</summary>
    public static ScrollAnchor Start => new(0, 0f);

    /// <summary>True for a usable anchor (a real page, offset in range).</summary>
    public bool IsValid => PageIndex >= 0 && NormalizedOffset is >= 0f and <= 1f;
}
