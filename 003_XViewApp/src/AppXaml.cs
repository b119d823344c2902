using System.Threading;
using Microsoft.UI.Xaml;
using ZalnoRel.Report.Client;
using XView.App.Diagnostics;
using XView.App.Settings;
using XView.App.Startup;

namespace XView.App;

/// <summary>
/// Application root: launches MainWindow.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Null when no activation pipe was given; then a second launch has nothing to hand its paths
    /// to.
    /// </summary>
    private readonly string? _activationPipeName;
    private Window? _window;

    public App(string? activationPipeName = null)
    {
        _activationPipeName = activationPipeName;
        StartupTrace.Mark("app-ctor");
        InitializeComponent();
        StartupTrace.Mark("app-xaml");

        // Only records the failure; it does not mark the exception handled, so the app still goes
        // down.
        UnhandledException += (_, e) =>
        {
            try
            {
                // Some unhandled exceptions carry no Exception object, so one is built from the
                // message to keep the log entry.
                CriticalLogFile.TryWrite(XViewReportApi.CriticalLogPath, "App.UnhandledException",
                    e.Exception ?? new InvalidOperationException(e.Message));
            }
            catch (Exception logging) when (logging is IOException or UnauthorizedAccessException)
            {
                // 이미 치명적인 예외가 처리되는 중입니다. 보고 단계의 부수 오류가 원본 예외를 가리면 안 됩니다.
            }
        };
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        StartupTrace.Mark("launched");
        // Launch work is async, and OnLaunched returns at the first await without waiting for
        // settings to load; a launch failure surfaces on the UI thread as an unhandled exception.
        await LaunchAsync();
    }

    private async Task LaunchAsync()
    {
        var store = new SettingsStore();
        var report = await store.LoadAsync(CancellationToken.None);
        StartupTrace.Mark("settings-loaded");
        // Must run before the window exists, so a crash during startup leaves the session marked
        // as not ended cleanly.
        await MarkSessionStartedAsync(store, report.Settings);
        StartupTrace.Mark("session-marked");

        var window = new MainWindow(CommandLinePaths.Current(), store, report);
        StartupTrace.Mark("window-constructed");
        _window = window;
        window.Activate();
        StartupTrace.Mark("window-activated");

        BeginListeningForActivation(window);

        // Registry work runs off the UI thread after the window is shown, so it never delays the
        // first frame.
        await Task.Run(ExplorerContextMenuRegistration.EnsureRegistered, CancellationToken.None);
    }

    /// <summary>
    /// 현재 창을 보여 주면서도, 두 번째 실행이 보낼 명령 줄을 받을 준비를 한다. 수신기는 창보다
    /// 오래 살아선 안 된다.
    /// </summary>
    private void BeginListeningForActivation(MainWindow window)
    {
        string? pipeName = _activationPipeName;
        if (pipeName is null)
        {
            return;
        }

        // Paths from a second launch are posted to the window rather than applied on the
        // listener's thread.
        var listener = ActivationListener.Start(pipeName, request => window.PostActivation(request.Paths));
        // Ties the listener's lifetime to the window, so no request arrives for a closed window.
        window.Closed += (_, _) => listener.Dispose();
    }

    /// <summary>
    /// 이 실행이 저장한 기록을 미완으로 표시한다. 기록은 최선의 노력이다. 저장하지 못했다고 앱이 시작되지
    /// 않아서는 안 된다.
    /// </summary>
    private static async Task MarkSessionStartedAsync(SettingsStore store, AppSettings settings)
    {
        try
        {
            // Only this flag changes; every other setting is saved as loaded.
            await store.SaveAsync(settings with { LastSessionEndedCleanly = false }, CancellationToken.None);
        }
        catch (Exception recording) when (recording is IOException or UnauthorizedAccessException or NotSupportedException)
        {
        }
    }
}
