using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Torderio.App.Authentication;
using Torderio.App.Logging;

namespace Torderio.App;

/// <summary>
/// The WinUI application. On launch it runs the boot sequence off the UI thread, then shows
/// <see cref="MainWindow"/> on the page for this Windows account's sign-in state.
/// </summary>
public partial class App : Application
{
    private DispatcherQueue? _dispatcher;

    public App()
    {
        Current = this;
        InitializeComponent();
    }

    /// <summary>The running app; null before it exists, and in console mode.</summary>
    public static new App? Current { get; private set; }

    public Window? MainWindow { get; private set; }

    protected override async void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        _dispatcher = DispatcherQueue.GetForCurrentThread();
        await Task.Run(BootSequence.RunAsync);

        // No registration on this Windows account yet: start at the registration page.
        if (SessionManager.Shared.State == AuthState.Initialization)
        {
            SessionManager.Shared.ShowRegistration();
        }
        var window = new MainWindow();
        MainWindow = window;
        window.ShowCurrentState();
        window.Activate();
    }

    /// <summary>Quits the app from any thread: <see cref="Application.Exit"/> runs on the UI thread.</summary>
    public void RequestRealExitFromBackground()
    {
        AppLogger.Info("App: exit requested");
        _dispatcher?.TryEnqueue(Exit);
    }
}
