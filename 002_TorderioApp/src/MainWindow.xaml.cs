using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Torderio.App.Authentication;
using Torderio.App.Brand;
using Torderio.App.Views;
using Windows.Graphics;

namespace Torderio.App;

/// <summary>
/// The app's one window: a Frame showing the page for <see cref="SessionManager.State"/>, sized to
/// the height the registration pages ask for.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>Frames of the animated first fit, about 15 ms apart.</summary>
    private const int FitSteps = 12;

    private readonly DispatcherQueueTimer _stateTimer;
    private DispatcherQueueTimer? _fitTimer;
    private AuthState? _shownState;

    public MainWindow()
    {
        InitializeComponent();
        Title = BrandSettings.DisplayName;

        // SessionManager moves its state on its own (the owner's approval or rejection, Cancel);
        // the window follows it.
        _stateTimer = DispatcherQueue.CreateTimer();
        _stateTimer.Interval = TimeSpan.FromSeconds(1);
        _stateTimer.Tick += (_, _) =>
        {
            if (SessionManager.Shared.State != _shownState) ShowCurrentState();
        };
        _stateTimer.Start();
    }

    /// <summary>Shows the page for the current sign-in state; AwaitingVerification keeps the page shown.</summary>
    public void ShowCurrentState()
    {
        _shownState = SessionManager.Shared.State;
        Type? page = _shownState switch
        {
            AuthState.Initialization => typeof(InitializationView),
            AuthState.Register => typeof(RegisterDeviceView),
            AuthState.PermissionSetup => typeof(PermissionSetupView),
            AuthState.Session => typeof(ApplicationShell),
            _ => null,
        };
        if (page is not null && RootFrame.Content?.GetType() != page)
        {
            RootFrame.Navigate(page);
        }
        // Back at Initialization (Cancel on registration): as on launch, the device goes on to a
        // fresh registration form, which the next tick shows.
        if (_shownState == AuthState.Initialization) SessionManager.Shared.ShowRegistration();
    }

    /// <summary>
    /// Resizes the window so its client area is <paramref name="height"/> view pixels high for the
    /// page <paramref name="requester"/>; with <paramref name="animate"/> it grows there in a short
    /// ease-out instead of at once.
    /// </summary>
    public void FitContentHeight(Page requester, int height, bool animate)
    {
        int target = (int)Math.Ceiling(height * (requester.XamlRoot?.RasterizationScale ?? 1.0));
        _fitTimer?.Stop();
        if (!animate)
        {
            AppWindow.ResizeClient(new SizeInt32(AppWindow.ClientSize.Width, target));
            return;
        }

        int from = AppWindow.ClientSize.Height, step = 0;
        _fitTimer = DispatcherQueue.CreateTimer();
        _fitTimer.Interval = TimeSpan.FromMilliseconds(15);
        _fitTimer.Tick += (timer, _) =>
        {
            step++;
            double eased = 1 - Math.Pow(1 - (double)step / FitSteps, 3);
            AppWindow.ResizeClient(new SizeInt32(AppWindow.ClientSize.Width, from + (int)Math.Round((target - from) * eased)));
            if (step == FitSteps) timer.Stop();
        };
        _fitTimer.Start();
    }
}
