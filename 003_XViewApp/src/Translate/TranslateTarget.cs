/*
 * Decides what a translation request will upload, using the open book path and the displayed image
 * path. Files are classified only by extension, as images, ZIP-style books or other archives. A
 * book path of a book kind wins. Otherwise the displayed path, or the book path when nothing is
 * displayed, must be an image.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace XView.App.Translate;

/// <summary>번역에 넘길 대상 — 올릴 파일과 그 종류.</summary>
internal sealed record TranslateTarget(string Path, TranslateSourceKind Kind)
{
    internal const string UnsupportedText =
        "AI 번역은 ZIP·CBZ·RAR·CBR·7Z 책이나 PNG·JPEG·WebP·BMP 그림 한 장에만 됩니다.";

    internal const string NothingOpenText = "먼저 만화책이나 그림을 열어야 AI 번역을 할 수 있습니다.";

    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".webp", ".bmp" };

    private static readonly string[] ZipExtensions = { ".zip", ".cbz" };

    private static readonly string[] RepackExtensions = { ".rar", ".cbr", ".7z", ".cb7" };

    /// <summary>
    /// 책 경로를 먼저 보고, 책이 아니면 화면에 보이는 그림의 경로를 본다.
    /// </summary>
    internal static bool TryResolve(
        string? bookPath,
        string? displayedPath,
        [NotNullWhen(true)] out TranslateTarget? target,
        [NotNullWhen(false)] out string? refusal)
    {
        target = null;
        if (string.IsNullOrWhiteSpace(bookPath) && string.IsNullOrWhiteSpace(displayedPath))
        {
            refusal = NothingOpenText;
            return false;
        }

        // An image passed as bookPath falls through here and is accepted only by the image check
        // below.
        if (KindOf(bookPath) is { } bookKind and not TranslateSourceKind.Image)
        {
            target = new TranslateTarget(bookPath!, bookKind);
            refusal = null;
            return true;
        }

        // Example: bookPath null with displayed p.png gives an Image target. bookPath x.txt with
        // displayed p.png also gives the image.
        var shown = string.IsNullOrWhiteSpace(displayedPath) ? bookPath : displayedPath;
        if (KindOf(shown) == TranslateSourceKind.Image)
        {
            target = new TranslateTarget(shown!, TranslateSourceKind.Image);
            refusal = null;
            return true;
        }

        refusal = UnsupportedText;
        return false;
    }

    /// <summary>확장자로 본 원본 종류. 번역이 다루지 않는 확장자는 <c>null</c> 이다.</summary>
    internal static TranslateSourceKind? KindOf(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var extension = System.IO.Path.GetExtension(path);
        return Has(ImageExtensions, extension)
            ? TranslateSourceKind.Image
            : Has(ZipExtensions, extension)
                ? TranslateSourceKind.ZipBook
                : Has(RepackExtensions, extension)
                    ? TranslateSourceKind.RepackedBook
                    : null;
    }

    /// <summary>올릴 파일 이름 — 책은 ZIP 으로 올린다.</summary>
    internal string UploadName
    {
        get
        {
            // Example: vol1.cbr uploads as vol1.zip, while p.webp keeps its own name.
            return Kind == TranslateSourceKind.Image
                ? System.IO.Path.GetFileName(Path)
                : System.IO.Path.GetFileNameWithoutExtension(Path) + ".zip";
        }
    }

    internal bool IsBook => Kind != TranslateSourceKind.Image;

    private static bool Has(string[] extensions, string extension)
    {
        foreach (var candidate in extensions)
        {
            // The comparison ignores case, so .PNG and .Cbz match the lowercase tables.
            if (string.Equals(candidate, extension, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
