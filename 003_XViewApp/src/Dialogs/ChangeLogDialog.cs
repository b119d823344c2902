using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using XView.App.Update;

namespace XView.App.Dialogs;

/// <summary>
/// The change notes, one group per version, in the order the entries are given.
/// </summary>
internal static class ChangeLogDialog
{
    /// <summary>
    /// The scroller's size caps — every version's notes live inside it, so the dialog
    /// stays on screen no matter how many versions are listed.
    /// </summary>
    private const double BodyMaxHeight = 420;
    private const double BodyMaxWidth = 460;

    /// <summary>Breathing room between version groups.</summary>
    private const double VersionGap = 14;

    internal static async System.Threading.Tasks.Task ShowChangeLogAsync(
        XamlRoot root, string buildLine, IReadOnlyList<ChangeLogEntry> entries)
    {
        // Both arguments are checked before the dialog is built; buildLine is not checked and is
        // joined into the caption as given.
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(entries);

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "변경 사항",
            Content = BuildBody(buildLine, entries),
            CloseButtonText = "닫기"
        };

        // Shown through ModalDialog.ShowModalAsync rather than ContentDialog.ShowAsync directly.
        await ModalDialog.ShowModalAsync(dialog);
    }

    /// <summary>
    /// Version label above its items, a gap between groups.
    /// </summary>
    private static ScrollViewer BuildBody(string buildLine, IReadOnlyList<ChangeLogEntry> entries)
    {
        var stack = new StackPanel();
        stack.Children.Add(Caption("지금 쓰는 판: " + buildLine));

        // With no entries the body still shows the build line, followed by a note that no change
        // text could be read.
        if (entries.Count == 0)
        {
            stack.Children.Add(Line("변경 사항을 읽지 못했습니다.", VersionGap));
            stack.Children.Add(Caption("이 빌드에 변경 사항 원문이 담기지 않았습니다."));
        }
        else
        {
            for (int i = 0; i < entries.Count; i++)
            {
                // The first group sits VersionGap (14) below the build caption, and each later
                // group sits 20 below the one before it.
                Append(stack, entries[i], i == 0 ? VersionGap : VersionGap + 6);
            }
        }

        var scroller = new ScrollViewer { Content = stack };
        // Every version goes inside this one scroller, so its caps of 420 by 460 hold the dialog's
        // size however many versions are listed.
        scroller.MaxHeight = BodyMaxHeight;
        scroller.MaxWidth = BodyMaxWidth;
        // With horizontal scrolling off, the width cap forces long items to wrap instead of
        // scrolling sideways.
        scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        return scroller;
    }

    private static void Append(StackPanel stack, ChangeLogEntry entry, double gapAbove)
    {
        TextBlock heading = Line(entry.Version, gapAbove);
        heading.FontWeight = FontWeights.SemiBold;
        stack.Children.Add(heading);

        // A version with no items still gets its heading, followed by a placeholder line, so it
        // does not look like a missing group.
        if (entry.Items.Count == 0)
        {
            stack.Children.Add(Caption("적어 둔 내용이 없습니다."));
            return;
        }

        foreach (string item in entry.Items)
        {
            stack.Children.Add(Line("• " + item, 2));
        }
    }

    private static TextBlock Line(string text, double gapAbove) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, gapAbove, 0, 0)
    };

    private static TextBlock Caption(string text)
    {
        TextBlock line = Line(text, 2);
        line.Opacity = 0.7;
        return line;
    }
}
