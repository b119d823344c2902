/*
 * Maps navigation commands to a direction: next page, scroll down and next file mean forward,
 * their three opposites mean backward, and any other command is reported as unhandled with forward
 * set to false.
 */
namespace XView.App.Upscale;

internal static class UpscaleNavigationIntent
{
    internal static bool TryResolve(Input.InputCommand command, out bool forward)
    {
        switch (command)
        {
            case Input.InputCommand.NextPage:
            case Input.InputCommand.ScrollDown:
            case Input.InputCommand.NextFile:
                forward = true;
                return true;
            case Input.InputCommand.PreviousPage:
            case Input.InputCommand.ScrollUp:
            case Input.InputCommand.PreviousFile:
                forward = false;
                return true;
            default:
                forward = false;
                return false;
        }
    }
}
