using System.Buffers;
using XView.Abstractions;
using XView.Core.Sources;

namespace XView.Core.Library;

/// <summary>
/// One checkbox row in the folder-list filter, a display label over the
/// extensions it means.
/// </summary>
/// <param name="Label">The row text, e.g. "JPEG".</param>
/// <param name="Extensions">The lower-case extensions behind the row.</param>
public sealed record FolderListKind(string Label, IReadOnlyList<string> Extensions);

/// <summary>
/// The folder-list extension filter: the archive and image kinds checked ON,
/// plus the user's own additions, parsed from the two settings strings into
/// one comparable value.
/// </summary>
/// <remarks>
/// The settings keep the raw user text; this is the parsed view of it. The
/// per-entry test slices the entry name's own extension and probes the set.
/// </remarks>
public sealed class FolderListExtensions : IEquatable<FolderListExtensions>
{
    /// <summary>The on-tokens separator.</summary>
    private const char Separator = ';';

    /// <summary>The characters a token may not contain.</summary>
    private static readonly SearchValues<char> InvalidChars =
        SearchValues.Create(" \t.*?/\\:;\"<>|");

    /// <summary>The checkbox rows for archives: one per archive kind.</summary>
    private static readonly FolderListKind[] ArchiveKindList = BuildArchiveKinds();

    /// <summary>The checkbox rows for images: one per format the handlers provide.</summary>
    private static readonly FolderListKind[] ImageKindList = BuildImageKinds();

    /// <summary>Every built-in extension, the reset set and the user-token screen.</summary>
    private static readonly HashSet<string> KnownSet = BuildKnownSet();

    /// <summary>The shipped choice: every built-in kind on, no user tokens.</summary>
    public static FolderListExtensions Default { get; } = Parse(null, null);

    /// <summary>The checkbox rows for archives.</summary>
    public static IReadOnlyList<FolderListKind> ArchiveKinds => ArchiveKindList;

    /// <summary>The checkbox rows for images, one per format the handlers provide.</summary>
    public static IReadOnlyList<FolderListKind> ImageKinds => ImageKindList;

    /// <summary>The ON extensions in display order, archives then images then the user's own.</summary>
    public IReadOnlyList<string> Items => _items;

    /// <summary>How many extensions are on.</summary>
    public int Count => _items.Length;

    /// <summary>
    /// _set answers membership tests, _items keeps display order, and _key is the joined form that
    /// equality and hashing use.
    /// </summary>
    private readonly HashSet<string> _set;
    private readonly string[] _items;
    private readonly string _key;

    private FolderListExtensions(string[] items)
    {
        _items = items;
        _set = new HashSet<string>(items, StringComparer.OrdinalIgnoreCase);
        // The key keeps order, so two filters with the same extensions in a different order are
        // not equal.
        _key = string.Join(Separator, items);
    }

    /// <summary>
    /// Parses the two settings strings back into the on-set: checked kinds first
    /// in fixed order, then the user's tokens that are not a built-in.
    /// </summary>
    /// <param name="uncheckedExpression">The out-tokens; null or empty turns nothing off.</param>
    /// <param name="customExpression">The user's extra tokens; null or empty adds nothing.</param>
    public static FolderListExtensions Parse(string? uncheckedExpression, string? customExpression)
    {
        // Out-tokens go through the same cleaning as custom tokens, so "*.JPG" turns off "jpg".
        var turnedOff = new HashSet<string>(Tokens(uncheckedExpression), StringComparer.OrdinalIgnoreCase);
        var items = new List<string>(KnownSet.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var kind in ArchiveKindList)
        {
            AddChecked(kind, turnedOff, items, seen);
        }

        foreach (var kind in ImageKindList)
        {
            AddChecked(kind, turnedOff, items, seen);
        }

        // Custom tokens that name a built-in are dropped, so unchecking a kind cannot be undone by
        // typing its extension here.
        foreach (var token in Tokens(customExpression))
        {
            if (!KnownSet.Contains(token) && seen.Add(token))
            {
                items.Add(token);
            }
        }

        // With both expressions empty the result holds every built-in, in archive-then-image
        // order.
        return new FolderListExtensions([.. items]);
    }

    /// <summary>
    /// Canonicalizes a token expression for storage: cleans each token and drops
    /// duplicates already present, keeping the order.
    /// </summary>
    /// <param name="expression">The raw token expression.</param>
    /// <returns>The kept tokens joined by ";", or the empty string.</returns>
    public static string NormalizeExpression(string? expression)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var kept = new List<string>();

        // Cleaning runs before deduplication, so ".PNG;png" stores as the single token "png".
        foreach (var token in Tokens(expression))
        {
            if (seen.Add(token))
            {
                kept.Add(token);
            }
        }

        return string.Join(Separator, kept);
    }

    /// <summary>
    /// Whether an entry name's extension is on.
    /// </summary>
    /// <param name="fileName">An entry name, a path or a bare file name; no extension means no match.</param>
    public bool Contains(ReadOnlySpan<char> fileName)
    {
        var extension = ExtensionOf(fileName);

        // The alternate lookup probes the set with the span, so no string is allocated for each
        // entry name.
        return !extension.IsEmpty
            && _set.GetAlternateLookup<ReadOnlySpan<char>>().Contains(extension);
    }

    /// <summary>
    /// Whether an entry name's extension is a built-in one, on or off, and not
    /// a user token.
    /// </summary>
    /// <param name="fileName">An entry name, a path or a bare file name; no extension means unknown.</param>
    public static bool IsKnown(ReadOnlySpan<char> fileName)
    {
        var extension = ExtensionOf(fileName);

        return !extension.IsEmpty
            && KnownSet.GetAlternateLookup<ReadOnlySpan<char>>().Contains(extension);
    }

    /// <summary>
    /// Whether every extension of a kind is on, the state of its checkbox.
    /// </summary>
    /// <param name="kind">One of <see cref="ArchiveKinds"/> or <see cref="ImageKinds"/>.</param>
    /// <exception cref="ArgumentNullException"><paramref name="kind"/> is null.</exception>
    public bool ContainsAll(FolderListKind kind)
    {
        ArgumentNullException.ThrowIfNull(kind);

        // An extension that appears in two kinds is checked in each, so both checkboxes read as
        // on.
        return kind.Extensions.All(_set.Contains);
    }

    /// <summary>
    /// The on extensions joined for display, or a placeholder when none is on.
    /// </summary>
    public string Describe() => _items.Length > 0
        ? string.Join(", ", _items)
        : "(없음)";

    /// <inheritdoc />
    public bool Equals(FolderListExtensions? other) =>
        other is not null && string.Equals(_key, other._key, StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as FolderListExtensions);

    /// <inheritdoc />
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(_key);

    /// <inheritdoc />
    public override string ToString() => _key;

    /// <summary>Adds a kind's extensions that the out-tokens do not cover and that are fresh to this parse.</summary>
    private static void AddChecked(
        FolderListKind kind,
        HashSet<string> turnedOff,
        List<string> items,
        HashSet<string> seen)
    {
        foreach (var extension in kind.Extensions)
        {
            if (!turnedOff.Contains(extension) && seen.Add(extension))
            {
                items.Add(extension);
            }
        }
    }

    /// <summary>
    /// The clean tokens of an expression: split on ";", trim, strip leading
    /// stars then dots, lower-case, then dropped unless 1-16 characters with no
    /// invalid character remain.
    /// </summary>
    private static IEnumerable<string> Tokens(string? expression)
    {
        if (string.IsNullOrWhiteSpace(expression))
        {
            yield break;
        }

        // "*.CBZ ; .rar" yields "cbz" and "rar"; empty pieces and surrounding whitespace are
        // dropped before cleaning.
        foreach (var raw in expression.Split(Separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Stars are trimmed before dots, so "*.jpg" becomes "jpg", but ".*jpg" keeps a star
            // and is then rejected.
            var token = raw.TrimStart('*').TrimStart('.').ToLowerInvariant();
            if (token.Length is 0 or > 16 || token.AsSpan().IndexOfAny(InvalidChars) >= 0)
            {
                continue;
            }

            yield return token;
        }
    }

    /// <summary>The extension of a name, the suffix after the last dot of its last piece.</summary>
    private static ReadOnlySpan<char> ExtensionOf(ReadOnlySpan<char> fileName)
    {
        // Both separator styles are accepted, so a Windows path or an archive entry name gives the
        // same last piece.
        var separator = fileName.LastIndexOfAny('/', '\\');
        var name = separator < 0 ? fileName : fileName[(separator + 1)..];
        var dot = name.LastIndexOf('.');

        // A leading dot (".hidden") or a trailing dot ("a.") gives no extension; "x.tar.gz" gives
        // "gz".
        return dot > 0 && dot != name.Length - 1 ? name[(dot + 1)..] : default;
    }

    private static FolderListKind[] BuildArchiveKinds()
    {
        var rows = new FolderListKind[BookPathClassifier.ArchiveExtensions.Length];
        for (var i = 0; i < rows.Length; i++)
        {
            var extension = BookPathClassifier.ArchiveExtensions[i];
            rows[i] = new FolderListKind(extension, [extension]);
        }

        return rows;
    }

    private static FolderListKind[] BuildImageKinds()
    {
        var order = new List<ImageFormatHint>();
        var byFormat = new Dictionary<ImageFormatHint, List<string>>();

        foreach (var extension in ImageEntryClassifier.ImageExtensions)
        {
            // A dummy name made from each extension is classified to find its format, so
            // extensions that share a hint share one checkbox row.
            var hint = ImageEntryClassifier.HintFor($"a.{extension}".AsSpan());
            if (!byFormat.TryGetValue(hint, out var extensions))
            {
                extensions = [];
                byFormat[hint] = extensions;
                // Rows keep the order in which each format is first met in ImageExtensions.
                order.Add(hint);
            }

            extensions.Add(extension);
        }

        var rows = new FolderListKind[order.Count];
        for (var i = 0; i < rows.Length; i++)
        {
            rows[i] = new FolderListKind(LabelOf(order[i]), byFormat[order[i]].ToArray());
        }

        return rows;
    }

    private static HashSet<string> BuildKnownSet()
    {
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var extension in BookPathClassifier.ArchiveExtensions)
        {
            known.Add(extension);
        }

        foreach (var extension in ImageEntryClassifier.ImageExtensions)
        {
            known.Add(extension);
        }

        return known;
    }

    private static string LabelOf(ImageFormatHint hint) => hint switch
    {
        ImageFormatHint.Png => "PNG",
        ImageFormatHint.WebP => "WebP",
        ImageFormatHint.Jpeg => "JPEG",
        ImageFormatHint.Gif => "GIF",
        ImageFormatHint.Bmp => "BMP",
        ImageFormatHint.Tiff => "TIFF",
        ImageFormatHint.Avif => "AVIF",
        ImageFormatHint.Heif => "HEIF",
        ImageFormatHint.Jxl => "JPEG XL",
        _ => hint.ToString(),
    };
}
