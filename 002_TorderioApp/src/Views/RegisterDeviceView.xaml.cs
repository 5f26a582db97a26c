using System;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Torderio.App.Authentication;
using Torderio.App.Backend;
using Torderio.App.Brand;
using Torderio.App.Logging;
using Torderio.App.Settings;
using Windows.System;

namespace Torderio.App.Views;

/// <summary>
/// The initialization-window page shown when a Windows user signs in but has no device registered
/// for this account yet (a new user, or a user's second Windows account). Collects the account's
/// email address and the name this computer should be known by, then registers the device against
/// the account. Reached via <see cref="SessionManager.ShowRegistration"/>.
/// </summary>
public sealed partial class RegisterDeviceView : Page
{
    // Simple email shape check; the server performs the real validation.
    private static readonly Regex EmailRegex = new(@"^[A-Z0-9a-z._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}$", RegexOptions.Compiled);

    // In-memory draft values, remembered across visits to this page within a session so a detour to
    // set up encryption (e.g. "Open Account Setup Page") does not lose what was typed. Static, so they
    // are shared by every sign-in state on this device and vanish when the app exits - never persisted.
    private static string? s_draftEmail;
    private static string? s_draftDeviceName;
    /// <summary>
    /// Starts true so the first height request after load is flagged as the first fit; it is
    /// cleared once a request has been sent.
    /// </summary>
    private bool _firstFit = true;
    /// <summary>
    /// -1 never equals a real computed height, so the first layout pass after construction always
    /// sends a request.
    /// </summary>
    private int _lastRequestedHeight = -1;

    public RegisterDeviceView()
    {
        this.InitializeComponent();
        this.Loaded += this.OnLoaded;
        this.Unloaded += this.OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        this.ContentPanel.LayoutUpdated += this.OnContentLayoutUpdated;
        // SessionManager lives for the whole process, so instance events need subscribe/unsubscribe.
        SessionManager.Shared.SharedRegistrationPendingChanged += this.OnSharedRegistrationPendingChanged;
        // Applies the current pending state at once, because the change event only reports later
        // transitions and the form would otherwise start unlocked.
        this.ApplySharedPending(SessionManager.Shared.SharedRegistrationPending);

        // Restores a draft only into an empty field, so text already typed on this instance is
        // never overwritten.
        if (this.EmailField.Text.Length == 0 && !string.IsNullOrEmpty(s_draftEmail))
        {
            this.EmailField.Text = s_draftEmail;
        }

        if (this.DeviceNameField.Text.Length == 0 && !string.IsNullOrEmpty(s_draftDeviceName))
        {
            this.DeviceNameField.Text = s_draftDeviceName;
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        this.ContentPanel.LayoutUpdated -= this.OnContentLayoutUpdated;
        SessionManager.Shared.SharedRegistrationPendingChanged -= this.OnSharedRegistrationPendingChanged;

        // Stash the draft on leave so a trip out (encryption setup, account setup) and back restores it.
        s_draftEmail = this.EmailField.Text;
        s_draftDeviceName = this.DeviceNameField.Text;
    }

    private void OnContentLayoutUpdated(object? sender, object e)
    {
        // Re-fit the window when content grows (error text, gate panels) OR shrinks. Because the
        // LayoutUpdated signal arrives one layout behind, the last request is made when the content
        // stops changing, so it is the one that settles; grow-only fitting is never used here.
        if (!this.IsLoaded)
        {
            return;
        }

        // Only while THIS page is the one the window is showing. Layout can keep running on a page
        // that is still loaded but no longer the displayed content (e.g. after Cancel strips content
        // off); measuring it then would fight the page that replaced it. Detached or hidden pages
        // don't get this event at all - this guards the loaded-but-not-displayed window.
        if (this.Frame is not null && !ReferenceEquals(this.Frame.Content, this))
        {
            return;
        }

        if (App.Current?.MainWindow is not MainWindow main)
        {
            return;
        }

        // This page measures itself, so the window height is derived rather than hard-coded (the
        // wording is server-controlled) and any change that resizes the content re-fits too.
        double chrome = this.RootGrid.Padding.Top + this.RootGrid.Padding.Bottom + (this.RootGrid.RowSpacing * 2) +
            this.RegisterButton.DesiredSize.Height + this.CancelButton.DesiredSize.Height;
        // Rounds up so the window is never a fraction of a pixel short; for example a content
        // height of 300.4 plus chrome of 131.6 gives 432.
        int height = (int)Math.Ceiling(this.ContentPanel.DesiredSize.Height + chrome);

        // LayoutUpdated also fires when the page repaints at the size it already is, which would
        // re-pin the window - and, mid-resize, pull it off the user's drag.
        if (height == this._lastRequestedHeight)
        {
            return;
        }

        this._lastRequestedHeight = height;
        // Records the height before asking the window to fit, so a repaint at the same size caused
        // by that resize is skipped on the next pass.
        main.FitContentHeight(this, height, this._firstFit);
        this._firstFit = false;
    }

    // ---- Animated form display ---------------------------------------------------------------------

    /// <summary>
    /// Makes a hidden element visible with a brief slide-up + fade only when it was genuinely hidden,
    /// so it does not re-trigger (or smear against a shrinking window) on every layout/progress
    /// refresh. When the element is already visible its state is left untouched and a mid-flight
    /// animation is allowed to finish.
    /// </summary>
    private static void ShowAnimated(FrameworkElement element)
    {
        if (element.Visibility == Visibility.Visible)
        {
            return;
        }

        element.Visibility = Visibility.Visible;
        TranslateTransform translate = new TranslateTransform();
        // Each reveal installs a fresh transform, so any earlier transform on the element is
        // replaced and the slide always starts from a 10 px offset.
        element.RenderTransform = translate;

        Duration duration = new Duration(TimeSpan.FromMilliseconds(220));
        CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseOut };

        DoubleAnimation fade = new DoubleAnimation { From = 0, To = 1, Duration = duration, EasingFunction = ease };
        Storyboard.SetTarget(fade, element);
        Storyboard.SetTargetProperty(fade, "Opacity");

        DoubleAnimation slide = new DoubleAnimation { From = 10, To = 0, Duration = duration, EasingFunction = ease };
        Storyboard.SetTarget(slide, translate);
        Storyboard.SetTargetProperty(slide, "Y");

        Storyboard board = new Storyboard();
        board.Children.Add(fade);
        board.Children.Add(slide);

        board.Begin();
    }

    private void OnSharedRegistrationPendingChanged(RegistrationPendingInfo? info)
    {
        // The event may be raised off the UI thread, so the update is marshalled onto this page's
        // dispatcher before any control is touched.
        this.DispatcherQueue.TryEnqueue(() => this.ApplySharedPending(info));
    }

    /// <summary>Shows or hides the shared per-local-account registration banner and locks/unlocks the form.</summary>
    private void ApplySharedPending(RegistrationPendingInfo? info)
    {
        bool pending = info is not null;
        if (pending)
        {
            // The banner text is set only when a registration is pending; when it clears, the bar
            // is just closed and the previous text stays unseen.
            this.SharedPendingBar.Message =
                $"Another Windows account on this computer is in the process of registering this device, to {info!.Email} as \"{info.DeviceName}\". " +
                $"Registration is locked on this Windows account until that user completes registration.";
        }

        this.SharedPendingBar.IsOpen = pending;

        this.ApplyFormLock();
    }

    /// <summary>Enabled only when this instance is idle and no other local account is mid-registration.</summary>
    private void ApplyFormLock()
    {
        // Busy is read from the progress bar's visibility, so SetBusy must change the bar before
        // calling this method.
        bool busy = this.BusyBar.Visibility == Visibility.Visible;
        // Reads the live shared state rather than the value passed to ApplySharedPending, so a
        // call from SetBusy still respects the lock.
        bool locked = SessionManager.Shared.SharedRegistrationPending is not null;
        bool open = !busy && !locked;
        this.RegisterButton.IsEnabled = open;
        this.EmailField.IsEnabled = open;
        this.DeviceNameField.IsEnabled = open;
        // The setup links are escape hatches: offered even while the local Windows account is locked,
        // just never over an in-flight request. Cancel behaves the same way.
        this.OpenAccountPageButton.IsEnabled = !busy;
        this.CreateAccountButton.IsEnabled = !busy;
        this.CancelButton.IsEnabled = !busy;
    }

    /// <summary>
    /// Async void is required by the Click handler signature; RegisterAsync catches every exception
    /// so none escapes to the dispatcher.
    /// </summary>
    private async void OnRegisterClicked(object sender, RoutedEventArgs e)
    {
        await this.RegisterAsync();
    }

    private async void OnOpenAccountPageClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens in the default browser where the user is already (or can sign in to) their Torderio
            // account - the right place to finish verifying their email and encryption passphrase. The
            // address is a brand setting, so a fork can point the app at its own web app with no code change.
            await Launcher.LaunchUriAsync(new Uri(BrandSettings.WebAppAccountUrl));
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"Could not open the account page in the browser: {ex.Message}");
            this.ShowError($"Could not open your browser. Visit {BrandSettings.WebAppAccountUrl} to set up encryption.");
        }
    }

    private async void OnCreateAccountClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            await Launcher.LaunchUriAsync(new Uri(BrandSettings.WebAppSignUpUrl));
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"Could not open the sign-up page in the browser: {ex.Message}");
            this.ShowError($"Could not open your browser. Visit {BrandSettings.WebAppSignUpUrl} to create an account.");
        }
    }

    private async System.Threading.Tasks.Task RegisterAsync()
    {
        // Trimming means an input of only whitespace becomes empty and fails validation below.
        string email = (this.EmailField.Text ?? string.Empty).Trim();
        string deviceName = (this.DeviceNameField.Text ?? string.Empty).Trim();

        // Both checks run before SetBusy, so a validation error never flashes the spinner or
        // clears an earlier gate panel.
        if (!EmailRegex.IsMatch(email))
        {
            this.ShowError("Please enter a valid email address.");
            return;
        }

        if (string.IsNullOrEmpty(deviceName))
        {
            this.ShowError("Please enter a device name.");
            return;
        }

        this.SetBusy(true);
        try
        {
            // Throws AccountNotFoundException for an unknown email and AccountEncryptionNotSetUpException
            // when the account has not set up End-to-End Encryption yet. On success the session manager
            // completes registration and navigates onward.
            await SessionManager.Shared.AddDeviceToAccountAsync(email, deviceName).ConfigureAwait(true);
        }
        catch (AccountNotFoundException)
        {
            AppLogger.Info($"Registration refused: no account exists for {email} yet.");
            this.ShowNoAccountPanel();
        }
        catch (AccountEncryptionNotSetUpException)
        {
            AppLogger.Info($"Registration gated: {email} has no End-to-End Encryption identity yet.");
            this.ShowEncryptionGate();
        }
        catch (ServerCommException ex)
        {
            AppLogger.Error($"Registration failed: {ex.Message}");
            this.ShowError($"Registration failed: {ex.Message}");
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Registration failed: {ex}");
            this.ShowError($"Registration failed. Check your network connection and try again.\n\n{ex.Message}");
        }
        finally
        {
            // Runs on every path so the form is always unlocked again after a request, including
            // after an unexpected exception.
            this.SetBusy(false);
        }
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        // Back to the sign-in entry point.
        SessionManager.Shared.ShowInitialization();
    }

    private void ShowError(string message)
    {
        this.ErrorText.Text = message;
        ShowAnimated(this.ErrorText);
    }

    private void ClearError()
    {
        // No animation on hide: shrinking content should just resize and let the window follow.
        // Visibility affects layout anyway, so the window height tracks the panel automatically.
        this.ErrorText.Text = string.Empty;
        this.ErrorText.Visibility = Visibility.Collapsed;
    }

    private void ShowEncryptionGate() => ShowAnimated(this.EncryptionGatePanel);

    private void HideEncryptionGate() => this.EncryptionGatePanel.Visibility = Visibility.Collapsed;

    private void ShowNoAccountPanel() => ShowAnimated(this.NoAccountPanel);

    private void HideNoAccountPanel() => this.NoAccountPanel.Visibility = Visibility.Collapsed;

    private void SetBusy(bool busy)
    {
        if (busy)
        {
            // Animate only the idle -> busy transition (the spinner). Hiding is instant so a shrinking
            // window never resamples a fading panel.
            ShowAnimated(this.BusyBar);
        }
        else
        {
            this.BusyBar.Visibility = Visibility.Collapsed;
        }

        this.ApplyFormLock();

        // Old messages are cleared only on entering busy, so an error or gate panel shown by a
        // failed request remains visible after SetBusy(false).
        if (busy)
        {
            this.ClearError();
            this.HideEncryptionGate();
            this.HideNoAccountPanel();
        }
    }
}
