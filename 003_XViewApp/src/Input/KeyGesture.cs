using Windows.System;

namespace XView.App.Input;

/// <summary>
/// One key with the modifiers held at the same time. A value type, so two gestures with the same
/// key and modifiers are equal and can be looked up in a table.
/// </summary>
public readonly record struct KeyGesture(VirtualKey Key, KeyModifiers Modifiers);
