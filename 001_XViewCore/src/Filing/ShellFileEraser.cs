namespace XView.Core.Filing;

using System;
using System.IO;

using XView.Native;

/// <summary>셸(SHFileOperation)로 지우거나 휴지통으로 보내는 <see cref="IBookFileEraser"/></summary>
/// <remarks>
/// <c>SHFileOperation</c>은 실패해도 예외를 던지지 않고 Win32 코드와 "사용자 취소"만 돌려준다.
/// 셸이 성공이라고 말해도 <c>File.Exists</c>로 한 번 더 확인하고, 파일이 남아 있으면 실패로 돌린다
/// </remarks>
public sealed class ShellFileEraser : IBookFileEraser {
    public static ShellFileEraser Instance { get; } = new();

    public BookDeleteResult DeleteFile(string path, bool sendToRecycleBin) {
        ArgumentException.ThrowIfNullOrEmpty(path);
        // Checked first so a missing file reports NotFound instead of a shell error code.
        if (!File.Exists(path)) {
            return BookDeleteResult.Fail(BookDeleteError.NotFound, path, null);
        }

        var code = ShellFileOperation.Delete(path, sendToRecycleBin, out var canceled);
        // Cancellation is checked before the return code so a user abort reports Canceled rather
        // than ShellFailed.
        if (canceled) {
            return BookDeleteResult.Fail(BookDeleteError.Canceled, path, null);
        }

        if (code != 0) {
            return BookDeleteResult.Fail(BookDeleteError.ShellFailed, path, $"SHFileOperation 0x{code:X}");
        }

        // 셸이 성공을 보고해도 실제로 남아 있으면 실패로 돌린다
        if (File.Exists(path)) {
            return BookDeleteResult.Fail(BookDeleteError.Locked, path, "셸이 성공을 보고했지만 파일이 남아 있다");
        }

        return BookDeleteResult.Deleted(path, sendToRecycleBin);
    }
}
