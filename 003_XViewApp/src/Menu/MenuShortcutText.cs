using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace XView.App.Menu;

using XView.App.Input;

/// <summary>
/// 메뉴 항목 라벨에 명령의 단축키를 표시하고, 접근성 속성에 단축키와 이름을 채운다.
/// </summary>
internal static class MenuShortcutText
{
    /// <summary>
    /// Safe to call more than once: the shortcut is reapplied and an existing name is kept.
    /// </summary>
    public static void Apply(MenuFlyoutItem item, InputCommand command)
    {
        ArgumentNullException.ThrowIfNull(item);

        string shortcut = KeyMap.Describe(command);
        // An empty description means no shortcut; the label and accessibility key stay untouched.
        if (shortcut.Length > 0)
        {
            item.KeyboardAcceleratorTextOverride = shortcut;
            // 보조 기술에 단축키를 노출한다.
            AutomationProperties.SetAcceleratorKey(item, shortcut);
        }

        // 이 항목이 자기 접근성 이름을 이미 가지고 있으면 그대로 둔다.
        if (AutomationProperties.GetName(item).Length > 0)
        {
            return;
        }

        string label = InputCommandCatalog.Label(command);
        // An empty label leaves the name unset rather than clearing it to an empty string.
        if (label.Length > 0)
        {
            AutomationProperties.SetName(item, label);
        }
    }
}
