using WinRT;
using Velopack;
using Microsoft.UI.Xaml;

namespace XView.App;

using System.Runtime.CompilerServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Windows.Graphics;
using Windows.UI;
using XView.App.Diagnostics;
using XView.App.Startup;

/// <summary>
/// Unpackaged entry point. A second launch hands its paths to the running instance and exits
/// before any window is created; otherwise the UI thread gets a
/// <see cref="Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext"/> and the app starts,
/// listening on the activation pipe only when this process holds the single-instance gate.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Velopack must run first so its install and update hooks can act and exit before startup
        // work.
        VelopackApp.Build().Run();
        StartupTrace.Mark("main");
        var identity = SingleInstanceIdentity.ForCurrentUser();
        // The gate stays held for the whole process lifetime through the using declaration, so a
        // later launch sees this one as primary.
        using var gate = SingleInstanceGate.Acquire(identity.MutexName);
        StartupTrace.Mark("single-instance");
        // Returns before COM wrappers or any window exist, so a handed-off launch leaves nothing
        // to tear down.
        if (HandedOffToRunningInstance(gate, identity)) return;
        WinRT.ComWrappersSupport.InitializeComWrappers();
        // Only the gate holder listens on the pipe; a secondary that opens its own window gets
        // null and does not compete for it.
        var activationPipeName = gate.IsPrimary ? identity.PipeName : null;
        global::Microsoft.UI.Xaml.Application.Start((p) => {
            System.Threading.SynchronizationContext.SetSynchronizationContext(
                new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
                    Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()));
            new App(activationPipeName);
        });
    }

    /// <summary>
    /// Decides from the gate and the user's single-instance preference whether this launch hands
    /// off. If so, the command-line paths are sent to the holder (2 s timeout); returns true when
    /// this process should exit instead of opening its own window.
    /// </summary>
    private static bool HandedOffToRunningInstance(
        SingleInstanceGate gate, SingleInstanceIdentity identity)
    {
        // Preference is read only for secondaries; a primary never hands off.
        var servesPreference = !gate.IsPrimary && SingleInstancePreference.IsEnabled();
        var role = SingleInstanceDecision.Decide(gate.IsPrimary, servesPreference);
        if (role != StartupRole.HandOff) return false;
        var delivered = ActivationHandoff.TrySend(
            identity.PipeName, new ActivationRequest(CommandLinePaths.Current()), 2000);
        // A failed or timed-out send may still let this process open its own window instead of
        // silently exiting.
        return !SingleInstanceDecision.OpensOwnWindow(role, delivered);
    }
}
