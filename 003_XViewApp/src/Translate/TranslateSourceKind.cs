/*
 * Distinguishes the three source kinds a translation can start from.
 */
namespace XView.App.Translate;

internal enum TranslateSourceKind
{
    Image,
    ZipBook,
    RepackedBook,
}
