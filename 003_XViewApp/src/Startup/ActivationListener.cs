using System.IO.Pipes;
using System.Text;
using XView.App.Diagnostics;

namespace XView.App.Startup;

/// <summary>
/// 주 인스턴스 쪽: 파이프에서 두 번째 실행의 요청을 하나씩 받는다. 콜백은 UI 스레드가 아닌
/// 곳에서 불린다.
/// </summary>
internal sealed class ActivationListener : IDisposable
{
    private readonly CancellationTokenSource _stop = new();

    private ActivationListener()
    {
    }

    internal static ActivationListener Start(string pipeName, Action<ActivationRequest> onRequest)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        ArgumentNullException.ThrowIfNull(onRequest);
        var listener = new ActivationListener();
        CancellationToken token = listener._stop.Token;
        _ = Task.Run(() => listener.ListenAsync(pipeName, onRequest, token), CancellationToken.None);
        return listener;
    }

    private async Task ListenAsync(string pipeName, Action<ActivationRequest> onRequest, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                pipe = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Someone else holds the name: later launches will fall back to their own window.
                DiagnosticLog.Write("activation-listen-failed", error.GetType().Name);
                return;
            }

            await using (pipe)
            {
                try
                {
                    await pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
                    onRequest(Read(pipe));
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (IOException)
                {
                    // A sender that broke off or sent a torn message loses that one request; the
                    // next launch gets a fresh pipe.
                }
            }
        }
    }

    private static ActivationRequest Read(Stream pipe)
    {
        using var reader = new BinaryReader(pipe, Encoding.UTF8, leaveOpen: true);
        int count = reader.ReadInt32();
        var paths = new List<string>(Math.Max(count, 0));
        for (int i = 0; i < count; i++)
        {
            paths.Add(reader.ReadString());
        }

        return new ActivationRequest(paths);
    }

    public void Dispose()
    {
        if (!_stop.IsCancellationRequested)
        {
            _stop.Cancel();
        }
    }
}
