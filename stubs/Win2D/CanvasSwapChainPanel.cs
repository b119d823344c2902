// Stand-in for Win2D's Microsoft.Graphics.Canvas.UI.Xaml.CanvasSwapChainPanel: the WinUI SwapChainPanel
// that shows a CanvasSwapChain. Here it only keeps the chain it is given; nothing is presented.
using Microsoft.UI.Xaml.Controls;

namespace Microsoft.Graphics.Canvas.UI.Xaml;

public sealed class CanvasSwapChainPanel : SwapChainPanel
{
    public CanvasSwapChain? SwapChain { get; set; }
}
