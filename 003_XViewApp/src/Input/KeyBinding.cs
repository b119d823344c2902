namespace XView.App.Input;

/// <summary>
/// One row of the key table: the gesture and the command it runs. A command may have several rows;
/// the first is the one the help and the menus show.
/// </summary>
public sealed record KeyBinding(KeyGesture Gesture, InputCommand Command);
