/*
 * Moves the critical-exit log aside on a thread-pool task once its notice is dismissed. The token
 * is checked only before the work starts. A missing log is a quiet no-op; otherwise the log is
 * moved to a fixed file under local app data.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace XView.App.Diagnostics;

/// 강제 종료 안내를 닫으면 그 기록을 옮겨 두는 보관처.
internal static class CriticalFeedbackDismissal
{
    internal static string DismissedPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "xview",
        "critical.dismissed.xlogb");

    internal static Task AcknowledgeAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            string source = XViewReportApi.CriticalLogPath;
            if (!File.Exists(source))
            {
                return;
            }
            // overwrite: true lets a later dismissal replace the file left by an earlier one.
            File.Move(source, DismissedPath, overwrite: true);
        }, cancellationToken);
    }
}
