using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Torderio.App.Backend;
using Torderio.App.Brand;
using Torderio.App.Diagnostics;
using Torderio.App.Logging;
using Torderio.App.Settings;
using Torderio.App.Support;
using Torderio.App.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using WinRT.Interop;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace Torderio.App.Views;

/// <summary>
/// "Having trouble registering? Open a support ticket." Lets the user add their diagnostic
/// logs to an existing open ticket or start a new one.
///
/// The flow, in order:
/// 1. Fetch this device's own open tickets from the support service
///    (<see cref="DeviceLogsSupport.ListOpenTicketsAsync"/>).
/// 2. The user picks a ticket from a `RadioButtons`, or leaves "New ticket" selected and
///    writes the first message.
/// 3. <see cref="OnSendClicked"/> hands the logs and the message to
///    <see cref="DeviceLogsSupport.SendAsync"/>.
///
/// <see cref="OnSaveClicked"/> writes the logs to disk without touching
/// the network — the offline path, and how a person who is awaiting approval can still
/// hand us their logs.
/// </summary>
public sealed partial class RegistrationHelpView : Page
{
    /// <summary>The sentinel `RadioButtons` item that means "start a new ticket".</summary>
    private const string NewTicketLabel = "New ticket";

    /// <summary>The loaded list order, index 0 is <see cref="NewTicketLabel"/>.</summary>
    private IReadOnlyList<DeviceLogsSupport.Ticket> _open = Array.Empty<DeviceLogsSupport.Ticket>();

    /// <summary>True once the list of open tickets has been attempted. Send is only
    /// reachable in this state, so it can never fire while the picker is still empty.</summary>
    private bool _formReady;

    private bool _busy;
    private Uri? _ticketUri;

    private static string NotApprovedText =>
        $"This computer can open a support ticket once it has been added to an account " +
        $"and the account holder has approved it. Until then, save the logs and e-mail " +
        $"them to {BrandSettings.SupportEmail} — we read every message and typically reply " +
        $"within 24–48 hours.";

    // Window sizing. The content panel is variable height (logged-out vs. approved vs.
    // an Awaiting-approval state, each of which changes the text), so unlike a fixed-size
    // page this one is measured: the window is requested to exactly fit the footer plus
    // the content panel's natural height. The first request is animated (the window
    // grows on open); every later one resizes
    // instantly, since re-animating the window's size on every layout pass is a
    // resize wobble rather than one motion.
    private bool _firstFit = true;
    /// <summary>
    /// Set to false only in LoadAsync's finally. Until then, OnContentLayoutUpdated ignores every
    /// layout pass.
    /// </summary>
    private bool _openingCheckPending = true;
    /// <summary>
    /// Starts at -1, so the first real measurement always differs and is always sent.
    /// </summary>
    private int _lastRequestedHeight = -1;

    public RegistrationHelpView()
    {
        InitializeComponent();

        var brand = BrandSettings.DisplayName;
        IntroText.Text =
            $"Stuck setting up {brand}? Tell us what is happening and we will take a look. " +
            $"This computer's {brand} diagnostic logs go along with your message so we can see " +
            $"what went wrong.";
        ConsentText.Text =
            "Support staff will read these logs. " +
            "They can include app names and web addresses seen on this computer. " +
            "E-mail addresses, credentials and signatures are removed before sending.";
        EmailLink.Content = BrandSettings.SupportEmail;
        // Only the subject is escaped. The support address is inserted into the mailto URI as it
        // stands.
        EmailLink.NavigateUri = new Uri(
            $"mailto:{BrandSettings.SupportEmail}?" +
            $"subject={Uri.EscapeDataString("Registration help — " + brand)}");

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Subscribed on Loaded and removed on Unloaded, so a page cached in the frame does not
        // keep resizing the window while it is off screen.
        ContentPanel.LayoutUpdated += OnContentLayoutUpdated;
        // Fire-and-forget: LoadAsync catches every exception itself, so nothing is lost on the
        // discarded task. A reload of the page starts the check again.
        _ = LoadAsync();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
        => ContentPanel.LayoutUpdated -= OnContentLayoutUpdated;

    // ----- open tickets ---------------------------------

    /// <summary>
    /// Asks the backend for this device's open tickets and arranges the form for what
    /// comes back. A device the backend cannot take a ticket from yet — a user who is
    /// signed out, or one an account holder has not approved — is shown the holding
    /// message rather than a picker that could never be filled.
    /// </summary>
    private async Task LoadAsync()
    {
        SetBusy(true, "Checking the support service…");
        try
        {
            if (!SupportApi.IsConfigured)
            {
                ShowFallback(
                    "The support service is not available in this build. Save the logs and " +
                    "e-mail them to us instead.");
                return;
            }

            // The backend call runs off the UI thread. Every UI change below happens after the
            // await, back on the page's context.
            _open = await Task.Run(
                () => DeviceLogsSupport.ListOpenTicketsAsync());

            TicketPicker.Items.Clear();
            // The sentinel is added only when there is at least one ticket to pick. With no
            // tickets the picker stays hidden and every send creates a new ticket.
            if (_open.Count > 0)
            {
                TicketPicker.Items.Add(NewTicketLabel);
                foreach (var t in _open)
                    TicketPicker.Items.Add(t.Label);
                TicketPicker.SelectedIndex = 0;
                TicketPicker.Visibility = Visibility.Visible;
            }

            ShowForm();
        }
        catch (Exception ex) when (IsNotRegisteredYet(ex))
        {
            AppLogger.Info($"RegistrationHelpView: the support service cannot take a " +
                $"ticket from this device yet ({ex.GetType().Name}: {ex.Message})");
            ShowFallback(NotApprovedText);
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"RegistrationHelpView: could not list tickets: {ex.Message}");
            // A listing failure other than "not approved" still opens the form with no picker, so
            // the user can start a new ticket. The error stays visible above it.
            ShowForm();
            ShowError(Describe(ex));
        }
        finally
        {
            SetBusy(false);
            // Last-step completion, not just "the request resolved". This is what
            // OnContentLayoutUpdated waits for: the panel's height is not final until
            // this point, and a request or resize before then sizes the window for an
            // unfinished layout. Deliberately past the finally's SetBusy — the panel
            // can still relayout when that changes.
            _openingCheckPending = false;
        }
    }

    private void ShowForm()
    {
        FallbackPanel.Visibility = Visibility.Collapsed;
        FormPanel.Visibility = Visibility.Visible;
        SetFormEnabled(true);
        _formReady = true;
        // ShowForm can run while the opening busy state is still set. Send then stays off until
        // the finally's SetBusy(false) turns it on again from _formReady.
        SendButton.IsEnabled = !_busy;
    }

    /// <summary>
    /// A dead end that still leaves the user a way forward: the logs can always be written
    /// to disk, and mail is free of the account/device approval the backend enforces.
    /// </summary>
    private void ShowFallback(string text)
    {
        FallbackBar.Message = text;
        FormPanel.Visibility = Visibility.Collapsed;
        FallbackPanel.Visibility = Visibility.Visible;
        EmailLink.Visibility = Visibility.Visible;
        // Clearing _formReady first means no later SetBusy(false) re-enables Send. That includes
        // the finally blocks that run right after this call.
        _formReady = false;
        SendButton.IsEnabled = false;
    }

    // ----- send -----------------------------------------

    private async void OnSendClicked(object sender, RoutedEventArgs e)
    {
        if (_busy || !_formReady)
        {
            return;
        }

        // When there are no open tickets the picker stays collapsed, so it always counts as a new
        // ticket. A SelectedIndex of -1 (nothing selected) also falls back to a new ticket.
        var createNew = TicketPicker.Visibility != Visibility.Visible
            || TicketPicker.SelectedIndex <= 0;
        // The picker holds "New ticket" at index 0, so picker index i maps to _open[i - 1]; a null
        // CreatedAt means a new ticket.
        var createdAt = createNew ? null : _open[TicketPicker.SelectedIndex - 1].CreatedAt;
        var message = MessageField.Text?.Trim() ?? "";

        // A message is only required for a new ticket. Adding logs to an existing ticket may go
        // with an empty message.
        if (createNew && message.Length == 0)
        {
            ShowError("Please describe the problem — a new ticket needs a message.");
            return;
        }

        ClearError();
        SetFormEnabled(false);
        SetBusy(true, "Collecting the logs and sending them to support…");
        try
        {
            var sent = await Task.Run(
                () => DeviceLogsSupport.SendAsync(createdAt, message));
            ShowSent(sent);
        }
        catch (SupportRefusedException tooMany) when (tooMany.IsDailyLimit)
        {
            ShowError(
                "Daily limit reached — please try again tomorrow, or save the logs and " +
                "e-mail them.");
            SetFormEnabled(true);
        }
        catch (Exception ex) when (IsNotRegisteredYet(ex))
        {
            AppLogger.Info(
                $"RegistrationHelpView: send refused, device not approved yet ({ex.Message})");
            // The form is not re-enabled here: the page moves to the holding state and stays
            // there.
            ShowFallback(NotApprovedText);
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"RegistrationHelpView: send failed: {ex.Message}");
            ShowError(Describe(ex));
            SetFormEnabled(true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void ShowSent(DeviceLogsSupport.Sent sent)
    {
        // An empty or whitespace server message falls back to the default line.
        var reply = string.IsNullOrWhiteSpace(sent.Message)
            ? "Your logs were sent. A support engineer will review them and reply on the ticket."
            : sent.Message;

        // Integer division rounds the size down. Example: 3,071 bytes shows as 2 KB, and anything
        // under 1,024 bytes shows as 0 KB.
        SentBar.Message = reply + Environment.NewLine +
            $"{sent.FileName ?? "logs"} · {sent.Size / 1024} KB · " +
            $"{(sent.Verified ? "signed by this device" : "unverified")}" +
            (sent.NewTicket ? " · new ticket" : "");

        _ticketUri = sent.TicketUri;
        OpenTicketButton.Visibility = _ticketUri == null
            ? Visibility.Collapsed : Visibility.Visible;

        FormPanel.Visibility = Visibility.Collapsed;
        SentPanel.Visibility = Visibility.Visible;

        // Once the logs are sent, Send and Save are hidden and _formReady is cleared, so the same
        // logs cannot be sent twice from this page.
        _formReady = false;
        SendButton.Visibility = Visibility.Collapsed;
        SaveButton.Visibility = Visibility.Collapsed;
    }

    private async void OnOpenTicketClicked(object sender, RoutedEventArgs e)
    {
        if (_ticketUri is null)
        {
            return;
        }

        try
        {
            await global::Windows.System.Launcher.LaunchUriAsync(_ticketUri);
        }
        catch (Exception ex)
        {
            AppLogger.Warning(
                $"RegistrationHelpView: could not open {_ticketUri}: {ex.Message}");
        }
    }

    // ----- save to disk ---------------------------------

    private async void OnSaveClicked(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        try
        {
            // Set up the window handle so the file save picker can
            // attach to our top-level window before it's shown.
            var window = (Application.Current as App)?.MainWindow;
            // Without a main window there is no handle for the picker, so saving quietly does
            // nothing.
            if (window is null)
            {
                return;
            }

            var picker = new FileSavePicker
            {
                SuggestedStartLocation = PickerLocationId.Desktop,
                SuggestedFileName = Path.GetFileNameWithoutExtension(
                    DeviceLogsSupport.UploadFileName(
                        GlobalSettings.GetDeviceName(), Timestamper.GetTimestamp())),
                FileTypeChoices = { { "Text file", new List<string> { ".txt" } } },
                DefaultFileExtension = ".txt",
            };

            // A desktop WinUI 3 app must attach the picker to a window handle before showing it,
            // or PickSaveFileAsync fails.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));

            var file = await picker.PickSaveFileAsync();
            // Cancelling the picker returns null. Nothing changes and no error is shown.
            if (file is null)
            {
                return;
            }

            // The busy state starts only after the picker closes, so a cancelled pick never
            // flashes the busy row.
            ClearError();
            SetBusy(true, "Collecting the logs…");

            // A null argument builds the report without a user message. This path never touches
            // the support service.
            var data = await Task.Run(() => DeviceLogReport.BuildAsync(null));
            await FileIO.WriteBytesAsync(file, data);

            AppLogger.Info(
                $"RegistrationHelpView: report saved to {file.Path} ({data.Length} bytes)");
            SavedText.Text = $"Saved to {file.Path}. Attach it to an e-mail to " +
                             $"{BrandSettings.SupportEmail}.";
            SavedText.Visibility = Visibility.Visible;
            EmailLink.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"RegistrationHelpView: save failed: {ex.Message}");
            ShowError($"Could not save the logs: {ex.Message}");
        }
        finally
        {
            SetBusy(false);
        }
    }

    // ----- shared ---------------------------------------

    private void OnBackClicked(object sender, RoutedEventArgs e)
    {
        if (Frame is { CanGoBack: true })
        {
            // When there is no back stack, the main window picks the page for the app's current
            // state.
            Frame.GoBack(new Microsoft.UI.Xaml.Media.Animation.DrillInNavigationTransitionInfo());
        }
        else if ((Application.Current as App)?.MainWindow is MainWindow window)
        {
            window.ShowCurrentState();
        }
    }

    private void SetBusy(bool busy, string? text = null)
    {
        _busy = busy;
        // A null text keeps the last busy text. The row is collapsed anyway when busy is false.
        if (text != null)
        {
            BusyText.Text = text;
        }

        BusyRing.IsActive = busy;
        BusyRow.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;

        // Send stays off until the form has actually been loaded — see _formReady:
        // it cannot be open while the picker is still empty.
        SendButton.IsEnabled = !busy && _formReady;
        SaveButton.IsEnabled = !busy;
    }

    private void SetFormEnabled(bool enabled)
    {
        TicketPicker.IsEnabled = enabled;
        MessageField.IsEnabled = enabled;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void ClearError()
    {
        ErrorText.Text = string.Empty;
        ErrorText.Visibility = Visibility.Collapsed;
    }

    // ----- error mapping --------------------------------

    /// <summary>
    /// The three ways the backend says “this device is not approved yet”:
    /// the device is not registered, the support endpoints refuse it with "Device not
    /// found", or there is no sign-in on this device. None of
    /// them is a fault the user can act on — it resolves when the account holder approves
    /// the device — so they map to the holding state rather than an error banner.
    /// </summary>
    private static bool IsNotRegisteredYet(Exception ex)
        => ex switch
        {
            DeviceLogsSupport.DeviceNotRegisteredException => true,
            // The support endpoints refuse a device they do not know; an expected
            // "approve first" wall, not a fault.
            SupportRefusedException { Status: 403 or 500 } refused
                when refused.ServerMessage.Contains("Device not found", StringComparison.OrdinalIgnoreCase) => true,
            // A backend communication failure counts only if *this device* is not
            // signed in; not for any other cause.
            ServerCommException when !CognitoSession.Shared.IsSignedIn => true,
            _ => false,
        };

    /// <summary>
    /// ArgumentException and InvalidOperationException messages are shown to the user as they are.
    /// Anything else gets a generic connection message with only the exception type name.
    /// </summary>
    private static string Describe(Exception ex)
        => ex switch
        {
            SupportRefusedException refused => refused.ServerMessage,
            ArgumentException argument => argument.Message,
            InvalidOperationException invalidOperation => invalidOperation.Message,
            _ => "The support service could not be reached (" + ex.GetType().Name +
                 "). Check the connection and try again, or save the logs and e-mail them.",
        };

    // ----- window sizing --------------------------------

    private void OnContentLayoutUpdated(object? sender, object e)
    {
        // LayoutUpdated can still fire after the page is unloaded. Unloaded removes the handler,
        // but this check covers the gap.
        if (!IsLoaded)
        {
            return;
        }

        // Only size the window for what is actually showing. A Page stays alive behind an
        // animated navigation transition, and it raises LayoutUpdated while it is still on
        // screen with the *new* page — requesting this page's size at that moment stomps
        // the new page's own. While the opening ticket check is still going on, anything
        // measured would be a pre-check panel.
        if (Frame is not null && Frame.Content != (object)this)
        {
            return;
        }

        if ((Application.Current as App)?.MainWindow is not MainWindow window)
        {
            return;
        }

        // This check comes last, after the cheaper frame and window checks. It holds off every
        // request until LoadAsync's finally has cleared the flag.
        if (_openingCheckPending)
        {
            return;
        }

        // The panel's content is scrollable, only the footer (margins, spacing and the
        // button bar) is real client height beyond it.
        var footer = RootGrid.Padding.Top + RootGrid.Padding.Bottom
                   + RootGrid.RowSpacing * 3
                   + SendButton.DesiredSize.Height + SaveButton.DesiredSize.Height
                   + BackButton.DesiredSize.Height;
        // The window asks for the panel's natural height plus the footer, rounded up so a
        // fractional height never clips. Example: a content height of 380.4 plus a footer of 48 +
        // 36 + 96 = 180 gives 561.
        var wanted = (int)Math.Ceiling(ContentPanel.DesiredSize.Height + footer);

        // Layout passes that land on the same size are not news.
        if (wanted == _lastRequestedHeight)
        {
            return;
        }

        _lastRequestedHeight = wanted;
        // Only the first request animates. Later ones resize instantly, and _firstFit is cleared
        // after the call whatever it does.
        window.FitContentHeight(this, wanted, _firstFit);
        _firstFit = false;
    }
}
