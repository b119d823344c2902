using System.Reflection;
using Windows.System;
using XView.App.Input;
using XView.App.Overlays;
using XView.App.Settings;

namespace XView.App.Tests;

/// <summary>
/// The key table as the menus (<see cref="KeyMap.Describe"/>), the shortcut help
/// (<see cref="ShortcutSheet"/>) and the window's key handler (<see cref="KeyMap.TryResolve"/>) read it,
/// and the Escape cascade with its hold-to-quit.
/// </summary>
public class InputTests
{
    /// <summary>Every key the table can name, under every modifier set, by the text the help shows for it.</summary>
    private static readonly ILookup<string, KeyGesture> ByText = Enum.GetValues<VirtualKey>()
        .Concat(typeof(OemKeys).GetFields(BindingFlags.Public | BindingFlags.Static).Select(field => (VirtualKey)field.GetValue(null)!))
        .Distinct()
        .SelectMany(key => Enumerable.Range(0, 16).Select(modifiers => new KeyGesture(key, (KeyModifiers)modifiers)))
        .ToLookup(GestureText.Describe);

    /// <summary>The command a gesture text runs; the text must name exactly one key.</summary>
    private static InputCommand Resolve(string text) =>
        KeyMap.TryResolve(Assert.Single(ByText[text]), out var command) ? command : InputCommand.None;

    [Fact]
    public void EveryKeyedCommandsMenuAndHelpTextLeadBackToIt()
    {
        // The mouse section comes last and repeats keyboard labels.
        var help = ShortcutSheet.Sections(WheelTarget.Pages).SkipLast(1).SelectMany(section => section.Rows)
            .ToDictionary(row => row.Label);
        foreach (var command in Enum.GetValues<InputCommand>().Where(command => command != InputCommand.None))
        {
            Assert.True(InputCommandCatalog.TryGet(command, out var info), $"{command} has no catalog row");
            string menu = KeyMap.Describe(command);
            // A command with no key (the filing slots) gets no help row.
            if (menu.Length == 0)
            {
                Assert.False(help.ContainsKey(info.Label), $"{command} has no key but a help row");
                continue;
            }
            Assert.All(menu.Split(", "), text => Assert.Equal(command, Resolve(text)));
            var row = help[info.Label];
            Assert.Equal(menu, string.Join(", ", [row.Gesture, .. row.Alternates.Split("  ·  ", StringSplitOptions.RemoveEmptyEntries)]));
        }
    }

    // The keys the program's own texts name: the empty window's hint (ShellViewModel), the upscale
    // dialog's background notice (F12), the queued recompress notice (F11), the filing undo log
    // (Ctrl+Z), page navigation that keeps Ctrl+PageUp/Down (MainWindow.cs) and the help overlay's Shift+F1.
    [Theory]
    [InlineData("Ctrl+O", InputCommand.OpenFile)]
    [InlineData("←", InputCommand.PreviousPage)]
    [InlineData("→", InputCommand.NextPage)]
    [InlineData("F", InputCommand.CycleFit)]
    [InlineData("1", InputCommand.ViewSingle)]
    [InlineData("2", InputCommand.ViewSpread)]
    [InlineData("3", InputCommand.ViewSpreadRightToLeft)]
    [InlineData("R", InputCommand.ToggleReadingDirection)]
    [InlineData("F12", InputCommand.RunUpscale)]
    [InlineData("F11", InputCommand.QueueRecompress)]
    [InlineData("Ctrl+Z", InputCommand.UndoFiling)]
    [InlineData("Ctrl+PageUp", InputCommand.PreviousPage)]
    [InlineData("Ctrl+PageDown", InputCommand.NextPage)]
    [InlineData("Shift+F1", InputCommand.ShowShortcutHelp)]
    [InlineData("Esc", InputCommand.Escape)]
    // The modifiers are part of the gesture: a combination the table lacks runs nothing.
    [InlineData("Ctrl+Shift+→", InputCommand.None)]
    public void TheKeysTheProgramsTextsNameRunTheirCommands(string text, InputCommand expected) =>
        Assert.Equal(expected, Resolve(text));

    [Theory]
    [InlineData(WheelTarget.HugeImage, "위로 스크롤", "이전 페이지")]
    [InlineData(WheelTarget.Pages, "이전 페이지", "위로 스크롤")]
    public void TheHelpShowsTheWheelOfTheShownContentAndShiftSwapsIt(WheelTarget target, string wheel, string shiftWheel)
    {
        var mouse = ShortcutSheet.Sections(target)[^1].Rows.ToDictionary(row => row.Gesture, row => row.Label);

        Assert.Equal(wheel, mouse["휠 ↑"]);
        Assert.Equal(shiftWheel, mouse["Shift+휠 ↑"]);
        Assert.Equal("확대", mouse["Ctrl+휠 ↑"]);
    }

    [Fact]
    public void EscapePeelsOneLayerAPressThenMinimizesAndAHeldKeyQuits()
    {
        bool help = true, quality = true, comparison = true, fullScreen = true;
        var steps = new List<EscapeStep>();
        for (int press = 0; press < 5; press++)
        {
            // As MainWindow.ApplyEscape: each step closes its own layer only.
            var step = EscapeCascade.Resolve(help, quality, comparison, fullScreen, AppSettings.Default.View.MinimizeOnEscape);
            steps.Add(step);
            help &= step != EscapeStep.CloseShortcutHelp;
            quality &= step != EscapeStep.CloseImageQualityPanel;
            comparison &= step != EscapeStep.CloseDropComparison;
            fullScreen &= step != EscapeStep.ExitFullScreen;
        }
        Assert.Equal([EscapeStep.CloseShortcutHelp, EscapeStep.CloseImageQualityPanel, EscapeStep.CloseDropComparison,
            EscapeStep.ExitFullScreen, EscapeStep.MinimizeWindow], steps);

        // The hold watch asks once a poll while the key stays down and the window minimized.
        var held = TimeSpan.Zero;
        while (HoldToQuit.Decide(held, isKeyStillDown: true, isWindowStillMinimized: true, HoldToQuit.QuitAfter) == HoldToQuitStep.KeepWatching)
            held += HoldToQuit.PollInterval;
        Assert.Equal(HoldToQuit.QuitAfter, held);
        Assert.Equal(HoldToQuitStep.Quit, HoldToQuit.Decide(held, true, true, HoldToQuit.QuitAfter));
    }

    [Fact]
    public void EscapeWithNothingOpenDoesOnlyWhatTheSettingAllows()
    {
        Assert.Equal(EscapeStep.None, EscapeCascade.Resolve(false, false, false, false, minimizesWindow: false));
        // Full screen is left before anything else happens to the window, whatever the setting.
        Assert.Equal(EscapeStep.ExitFullScreen, EscapeCascade.Resolve(false, false, false, true, minimizesWindow: false));
    }

    [Theory]
    [InlineData(1000, false, true)]
    // A restore, or a key released exactly at the limit, stops the quit: cancelling wins.
    [InlineData(1000, true, false)]
    [InlineData(3000, false, true)]
    public void LettingGoOrRestoringTheWindowCancelsTheQuit(int heldMilliseconds, bool keyDown, bool minimized) =>
        Assert.Equal(HoldToQuitStep.Cancel,
            HoldToQuit.Decide(TimeSpan.FromMilliseconds(heldMilliseconds), keyDown, minimized, HoldToQuit.QuitAfter));
}
