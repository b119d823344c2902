namespace XView.App;

using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using WinRT;
using ZalnoRel.Report.Client;
using XView.App.Diagnostics;

/// <summary>
/// Unpackaged WinUI 3 entry point in the XAML compiler's shape. Inside the
/// <see cref="Application.Start"/> callback it first installs a <see cref="SynchronizationContext"/>
/// built from the UI thread's <see cref="DispatcherQueue"/>, so <c>await</c> continuations return to
/// the UI thread, and then creates the app without an activation pipe.
/// </summary>
public static class XamlGeneratedProgram
{
    /// <summary>
    /// Generated-code shape kept so the entry point matches what the XAML compiler would emit; the
    /// null activation pipe means this path never listens for handoffs.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.STAThreadAttribute]
    static void XamlGeneratedMain(string[] args)
    {
        // Must run before Application.Start so WinRT objects created during startup get the COM
        // wrappers.
        global::WinRT.ComWrappersSupport.InitializeComWrappers();
        global::Microsoft.UI.Xaml.Application.Start((p) => {
            // Installed inside the callback because only there does the UI thread have a
            // DispatcherQueue; without it await continuations leave the UI thread.
            global::System.Threading.SynchronizationContext.SetSynchronizationContext(new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()));
            new App(activationPipeName: null);
        });
    }
}
