/*
 * Value records for a command's catalog row and for the reading direction, anchor point and amount
 * (default 1) that accompany a command.
 */
using XView.Abstractions;

namespace XView.App.Input;

public readonly record struct InputCommandInfo(
    InputCommand Command,
    InputCommandGroup Group,
    InputCommandTarget Target,
    string Label,
    bool RepeatsWhenHeld);

public readonly record struct InputContext(
    ReadingDirection Direction,
    float AnchorX,
    float AnchorY,
    float Amount = 1f);
