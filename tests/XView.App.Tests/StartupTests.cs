/*
 * Covers single-instance startup. A second launch sends its paths over a named pipe to the running
 * instance's ActivationListener, which keeps serving until disposed. The reuse preference is read
 * straight from the settings file and falls back to on. Command-line arguments are filtered down
 * to absolute paths.
 */
using XView.App.Startup;

namespace XView.App.Tests;

public class StartupTests
{
    [Fact]
    public async Task SecondLaunchHandsItsPathsToTheRunningInstance()
    {
        // A fresh pipe name keeps this run from reaching a listener from another run.
        string pipe = "XView-test-" + Guid.NewGuid().ToString("N")[..12];
        // The listener calls Add from its own thread, and TryTake lets the test wait for that with
        // a timeout.
        var received = new System.Collections.Concurrent.BlockingCollection<ActivationRequest>();
        var listener = ActivationListener.Start(pipe, received.Add);
        // One path has non-ASCII characters and spaces, to show they cross the pipe unchanged.
        string[] first = ["/books/a.cbz", "/books/한글 폴더/b c.zip"];

        Assert.True(ActivationHandoff.TrySend(pipe, new ActivationRequest(first), 2000));
        Assert.True(received.TryTake(out var request, TimeSpan.FromSeconds(5)));
        Assert.Equal(first, request.Paths);
        // The listener keeps serving later launches, including one with no paths at all.
        Assert.True(ActivationHandoff.TrySend(pipe, new ActivationRequest([]), 2000));
        Assert.True(received.TryTake(out request, TimeSpan.FromSeconds(5)));
        Assert.Empty(request.Paths);

        listener.Dispose();
        await Task.Delay(200);
        // Once the listener is disposed and the short delay has passed, nothing takes the handoff,
        // so TrySend reports false.
        Assert.False(ActivationHandoff.TrySend(pipe, new ActivationRequest(first), 300));
    }

    [Fact]
    public void PreferenceIsReadFromTheSettingsFileAndDefaultsToOneWindow()
    {
        string folder = Directory.CreateTempSubdirectory("xview-pref-").FullName;
        try
        {
            string path = Path.Combine(folder, "settings.json");
            // With no settings file the preference is on.
            Assert.True(SingleInstancePreference.IsEnabled(path));
            File.WriteAllText(path, """{ "schemaVersion": 2, "reuseRunningInstance": false }""");
            Assert.False(SingleInstancePreference.IsEnabled(path));
            File.WriteAllText(path, "{ not json");
            // A file that is not valid JSON gives the default again, not an error.
            Assert.True(SingleInstancePreference.IsEnabled(path));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void CommandLineKeepsPathsOnlyAndMakesThemAbsolute()
    {
        // The flag, the empty argument and the blank argument are dropped. Relative paths are
        // resolved against the current directory.
        IReadOnlyList<string> paths = CommandLinePaths.From(["--veloapp-firstrun", "", "  ", "book.cbz", "/abs/dir"]);

        Assert.Equal([Path.GetFullPath("book.cbz"), Path.GetFullPath("/abs/dir")], paths);
    }
}
