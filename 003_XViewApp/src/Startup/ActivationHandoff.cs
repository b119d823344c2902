using System.IO.Pipes;
using System.Text;
using XView.Native;

namespace XView.App.Startup;

/// <summary>두 번째 실행 쪽: 주 인스턴스의 파이프로 경로를 보낸다.</summary>
internal static class ActivationHandoff
{
    /// <summary>
    /// Sends the paths as a count followed by length-prefixed UTF-8 strings. Returns false when
    /// the running instance could not be reached in time; it never throws, so the caller can fall
    /// back to opening its own window.
    /// </summary>
    internal static bool TrySend(string pipeName, ActivationRequest request, int timeoutMs)
    {
        try
        {
            // The receiving process may only raise its window if this (foreground) process lets
            // it.
            if (OperatingSystem.IsWindows())
            {
                ForegroundWindow.Allow(ForegroundWindow.ASFW_ANY);
            }

            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect(timeoutMs);
            using var writer = new BinaryWriter(pipe, Encoding.UTF8, leaveOpen: true);
            writer.Write(request.Paths.Count);
            foreach (string path in request.Paths)
            {
                writer.Write(path);
            }

            writer.Flush();
            return true;
        }
        catch (Exception error) when (error is TimeoutException or IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            return false;
        }
    }
}
