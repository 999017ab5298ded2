using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Velopack;

namespace TeldaTec;

/// <summary>
/// The start: Velopack's hooks first, then crash reporting from the local settings, then the
/// WinUI application on a dispatcher-queue synchronization context.
/// </summary>
public static class Program
{
    [STAThread]
    private static void Main()
    {
        VelopackApp.Build().Run();
        DesktopMonitoring.Initialize(DesktopRuntimeSettings.Load());
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            _ = new App();
        });
    }
}
