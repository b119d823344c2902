using System;

namespace XView.Render.Filters;

/// <summary>
/// The render paths' one question: what should this handoff be filtered at?
///
/// Two settings:
/// <list type="bullet">
///   <item><description>the <strong>global</strong> setting, which a book without an override gets;</description></item>
///   <item><description>a per-book <see cref="BookFilterOverride"/>, which sits above the global
///     setting without touching it.</description></item>
/// </list>
/// </summary>
public sealed class FilterPolicy
{
    /// <summary>
    /// Null when built with the parameterless constructor; OpenBook then always falls back to
    /// inheriting.
    /// </summary>
    private readonly IBookFilterResolver? _resolver;
    private FilterSettings _settings = FilterSettings.Off;
    /// <summary>
    /// Starts at Inherit so that, before any book is opened, IsEnabled and Decide follow the global
    /// setting.
    /// </summary>
    private BookFilterOverride _bookOverride = BookFilterOverride.Inherit;

    public FilterPolicy() { }

    /// <summary>
    /// A policy with a per-book override store behind it. The resolver answers
    /// <see cref="OpenBook"/>; without one, every book inherits and the global setting
    /// rules.
    /// </summary>
    public FilterPolicy(IBookFilterResolver resolver)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        _resolver = resolver;
    }

    /// <summary>The global setting every book without an override falls back to.
    /// Settable at any time, live.</summary>
    public FilterSettings Settings
    {
        get => _settings;
        set => _settings = value;
    }

    /// <summary>The current book's override. <see cref="FilterOverrideMode.Inherit"/>
    /// when no book is open or no resolver is set.</summary>
    public BookFilterOverride BookOverride => _bookOverride;

    /// <summary>The book the current override belongs to, or <c>null</c> when none is
    /// open.</summary>
    public string? BookKey { get; private set; }

    /// <summary>
    /// Whether this policy filters at all, counting a book override.
    /// </summary>
    public bool IsEnabled
    {
        get
        {
            // Must match Decide's branches; otherwise IsEnabled and Decide would disagree about
            // whether a book filters at all.
            switch (_bookOverride.Mode)
            {
                case FilterOverrideMode.ForceOff:
                    return false;
                case FilterOverrideMode.ForceLevel:
                    // A forced level of None counts as off even though the mode is not ForceOff.
                    return _bookOverride.Level is not ImageFilterLevel.None;
                default:
                    // Inherit, and any other mode, defers to the global setting, so a book with no
                    // override tracks global changes live.
                    return !_settings.IsOff;
            }
        }
    }

    /// <summary>
    /// Note which book is now current, and ask the resolver for its override. Without
    /// a resolver or a book, the book inherits.
    /// </summary>
    public void OpenBook(string? bookKey)
    {
        BookKey = bookKey;
        // A null key also clears BookKey, so closing a book resets the override as well as the
        // key.
        if (_resolver is null || bookKey is null)
        {
            _bookOverride = BookFilterOverride.Inherit;
            return;
        }
        // The resolver's answer replaces any override set earlier through SetBookOverride.
        _bookOverride = _resolver.Resolve(bookKey);
    }

    /// <summary>
    /// Set the current book's override directly, without the resolver.
    /// </summary>
    public void SetBookOverride(BookFilterOverride bookOverride) => _bookOverride = bookOverride;

    /// <summary>
    /// The level for one page handoff. A tiled page, or one without a texture width,
    /// gets <see cref="ImageFilterLevel.None"/>.
    /// </summary>
    public ImageFilterLevel Decide(int sourceWidth, int sourceHeight, int texturePixelWidth, int tileCount)
    {
        // These checks come before the override, so even ForceLevel cannot filter a tiled page or
        // one with a width of zero or less.
        if (tileCount != 1 || texturePixelWidth <= 0)
            return ImageFilterLevel.None;
        switch (_bookOverride.Mode)
        {
            case FilterOverrideMode.ForceOff:
                return ImageFilterLevel.None;
            case FilterOverrideMode.ForceLevel:
                // A forced level still needs a known source size.
                return sourceWidth > 0 && sourceHeight > 0 ? _bookOverride.Level : ImageFilterLevel.None;
            default:
                // Inherit here goes through the global threshold and amount checks, which a forced
                // level skips.
                return _settings.Resolve(sourceWidth, sourceHeight);
        }
    }
}
