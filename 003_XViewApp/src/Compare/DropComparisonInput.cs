/*
 * Allows returns true for only four commands: close, open, escape and shortcut help.
 */
using XView.App.Input;

namespace XView.App.Compare;

public static class DropComparisonInput
{
    public static bool Allows(InputCommand action) =>
        action is InputCommand.CloseFile or InputCommand.OpenFile or InputCommand.Escape
            or InputCommand.ShowShortcutHelp;
}
