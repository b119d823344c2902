/*
 * Lists why opening a book can fail, from missing files to passwords and I/O.
 */
namespace XView.Abstractions;

/// <summary>열기 실패 원인이다.</summary>
public enum OpenError
{
    None,
    NotFound,
    AccessDenied,
    UnsupportedFormat,
    UnsupportedMultiVolume,
    MissingVolume,
    PasswordRequired,
    WrongPassword,
    Corrupt,
    TooLarge,
    Empty,
    IoFailure
}
