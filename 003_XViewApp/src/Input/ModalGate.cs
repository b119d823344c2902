using Microsoft.UI.Xaml.Controls;

namespace XView.App.Input;

/// <summary>
/// Shows one dialog at a time. WinUI refuses a second ContentDialog while one is open, so a dialog
/// asked for meanwhile waits for the open one to close. While a dialog shows, the window's own
/// keys and extra mouse buttons stand down. UI thread only.
/// </summary>
public static class ModalGate
{
    private static Task _last = Task.CompletedTask;
    private static int _showing;

    public static bool IsOpen => _showing > 0;

    public static Task<ContentDialogResult> RunAsync(Func<Task<ContentDialogResult>> show)
    {
        ArgumentNullException.ThrowIfNull(show);
        Task<ContentDialogResult> run = RunAfterAsync(_last, show);
        _last = run;
        return run;
    }

    private static async Task<ContentDialogResult> RunAfterAsync(Task previous, Func<Task<ContentDialogResult>> show)
    {
        try
        {
            await previous.ConfigureAwait(true);
        }
        catch (Exception)
        {
            // The earlier dialog's failure belongs to its own caller, which awaits the same task;
            // here it only means that dialog is gone.
        }

        _showing++;
        try
        {
            return await show().ConfigureAwait(true);
        }
        finally
        {
            _showing--;
        }
    }
}
