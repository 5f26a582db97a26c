using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Torderio.App.KeepAlive;
using Torderio.App.Logging;
using Torderio.App.Settings;
using Torderio.App.SmokeTest;

namespace Torderio.App;

/// <summary>
/// The app's entry point (the XAML compiler's generated Main is disabled): logging and settings
/// first, then a console switch in <c>args[0]</c>, or the window.
/// </summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        AppLogger.Initialize();
        GlobalSettings.Load();

        switch (args.FirstOrDefault())
        {
            case "--smoke-test":
                return SmokeTestRunner.Run(args);
            case "--trusted-time-smoke-test":
                return TrustedTimeSmokeTest.Run();
            case "--safe-mode-smoke-test":
                return SafeModeSmokeTest.Run();
            case "--write-test-shared-settings":
                return SharedSettingsSmokeTest.Run(args);
            case "--service-launched":
                AbnormalStartDetector.WasServiceLaunched = true;
                break;
        }

        AppLogger.Info($"Started with [{string.Join(' ', args)}]");
        AppLogger.Flush();

        // The WinUI app: its UI thread is this one, with a synchronization context on its queue.
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App();
        });
        return 0;
    }
}
