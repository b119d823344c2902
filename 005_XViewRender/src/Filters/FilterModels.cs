/*
 * Filter levels, per-book override modes and a lookup from book key to override.
 */
using System.Diagnostics.CodeAnalysis;

namespace XView.Render.Filters;

public enum ImageFilterLevel
{
    None,
    Soften,
    Sharpen,
    SoftenSharpen,
    LineArt,
}

public enum FilterOverrideMode
{
    Inherit,
    ForceOff,
    ForceLevel,
}

public interface IBookFilterResolver
{
    BookFilterOverride Resolve(string bookKey);
}
