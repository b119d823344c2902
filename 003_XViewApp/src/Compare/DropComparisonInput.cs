using XView.App.Input;

namespace XView.App.Compare;

/// <summary>
/// Only these commands pass through while a drop comparison is active; every other command is
/// refused.
/// </summary>
public static class DropComparisonInput
{
    public static bool Allows(InputCommand action) =>
        action is InputCommand.Close or InputCommand.CopyPath or InputCommand.Open or InputCommand.Reopen
            or InputCommand.ShowShortcutHelp;
}
