using Microsoft.UI.Xaml.Controls;
using Windows.Storage;
using WinRT;
using XView.App.Input;

namespace XView.App.Controls;

/// <summary>
///     지금 보고 있는 파일을 미리 정해 둔 슬롯 1~4 중 하나로 보내는 단추 줄.
///
///     단추를 누르면 <see cref="Commands"/>에 슬롯 번호를 넘길 뿐이고, 실제로 옮기는 일은 그쪽이 한다.
/// </summary>
public sealed partial class QuickFileBar : UserControl
{
    private IFilingSlotCommands? _commands;
    private QuickFileBarState? _state;

    public QuickFileBar()
    {
        InitializeComponent();
    }

    public IFilingSlotCommands? Commands
    {
        get => _commands;
        set => _commands = value;
    }

    /// <summary>
    ///     이 줄이 다시 그려질 때 읽는 상태.
    /// </summary>
    public QuickFileBarState? State
    {
        get => _state;
        set
        {
            _state = value;
            // State is a plain property with no change notification, so x:Bind only re-reads
            // State.SlotN when the bindings are refreshed here. Without this call, a newly
            // assigned State would never reach the buttons.
            Bindings.Update();
        }
    }

    private void OnSlot1Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // With no Commands set, a click does nothing. The slot number is 1-based and matches the
        // button's position.
        _commands?.FileToSlot(1);
    }

    private void OnSlot2Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        _commands?.FileToSlot(2);
    }

    private void OnSlot3Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        _commands?.FileToSlot(3);
    }

    private void OnSlot4Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        _commands?.FileToSlot(4);
    }
}
