/*
 * Shows a dialog that attaches the device log bundle to a new or existing support ticket. When the
 * dialog opens, OnOpened fetches the open tickets on a background thread and enables Send only if
 * that load succeeds. OnPrimaryClick sends the logs and then calls ShowConfirmation, which
 * replaces the content. After that, a second primary click opens the ticket instead of sending
 * again. State is shared through _open (the loaded tickets, offset by one in the picker), _sent
 * (marks the confirmation state) and _sending (guards re-entry), while the "Save logs…" secondary
 * button appears only after ShowError offers it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Torderio.App.Backend;
using Torderio.App.Brand;
using Torderio.App.Diagnostics;
using Torderio.App.Utils;
using Torderio.App.Logging;
using Torderio.App.Settings;
using Torderio.App.Support;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace Torderio.App.Views;

/// <summary>
/// "Send logs to support": attach the device log bundle to a new or existing support ticket.
///
/// Flow: a list of open tickets (the service does the lookup) to pick from OR "New ticket" + a short
/// message; one primary button, then a clear confirmation. A "Save logs…" fallback sits next to the
/// primary action for when the service is unreachable.
/// Every failure path keeps the dialog open with a readable message — no stack-trace exceptions.
/// </summary>
public sealed class SendLogsDialog : ContentDialog
{
    /// <summary>
    /// Always inserted at index 0 of _tickets, so the ticket _open[i] sits at picker index i + 1.
    /// </summary>
    private const string NewTicketLabel = "New ticket";

    // The dialog content, built once.
    private readonly StackPanel _root = new() { Spacing = 12, MinWidth = 420 };
    /// <summary>
    /// Starts active and visible, so the spinner shows while OnOpened loads; SetBusy toggles it
    /// afterwards.
    /// </summary>
    private readonly ProgressRing _busy = new()
    {
        IsActive = true,
        Width = 28,
        Height = 28,
        HorizontalAlignment = HorizontalAlignment.Left,
    };
    /// <summary>
    /// Reused as the status line for each phase, including the final "Saved to…" message after a
    /// local save.
    /// </summary>
    private readonly TextBlock _busyText = new()
    {
        Text = "Loading your support tickets…",
        VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// Holds plain label strings; the selected index, not the text, is what maps back to a ticket.
    /// </summary>
    private readonly RadioButtons _tickets = new() { Header = "Attach the logs to" };
    private readonly TextBox _message = new()
    {
        Header = "Describe the problem",
        PlaceholderText = "What happened, and roughly when? (required for a new ticket)",
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        MinHeight = 90,
        MaxHeight = 160,
    };
    private readonly TextBlock _consent = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Opacity = 0.75,
        FontSize = 12,
        Text = "Support staff will read these logs. They can include app names and web addresses seen " +
               "on this computer. E-mail addresses, credentials and signatures are removed before sending.",
    };
    /// <summary>
    /// Collapsed until ShowError fills it; a new send or a successful save hides it again.
    /// </summary>
    private readonly TextBlock _error = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Colors.OrangeRed),
        Visibility = Visibility.Collapsed,
    };

    /// <summary>
    /// Starts empty, so if loading fails the picker has no items and Send stays disabled.
    /// </summary>
    private IReadOnlyList<DeviceLogsSupport.Ticket> _open = Array.Empty<DeviceLogsSupport.Ticket>();
    /// <summary>
    /// Non-null once a send succeeded; OnPrimaryClick then opens the ticket instead of sending.
    /// </summary>
    private DeviceLogsSupport.Sent? _sent;
    /// <summary>
    /// True while a send is awaited, so a repeated click returns early instead of starting a second
    /// upload.
    /// </summary>
    private bool _sending;

    public SendLogsDialog(XamlRoot xamlRoot)
    {
        XamlRoot = xamlRoot;
        Title = "Send logs to support";
        PrimaryButtonText = "Send";
        CloseButtonText = "Cancel";
        DefaultButton = ContentDialogButton.Primary;
        // Enabled only at the end of a successful OnOpened, so Send cannot be pressed before a
        // ticket list exists.
        IsPrimaryButtonEnabled = false;

        var busyRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        busyRow.Children.Add(_busy);
        busyRow.Children.Add(_busyText);

        _root.Children.Add(busyRow);
        _root.Children.Add(_tickets);
        _root.Children.Add(_message);
        _root.Children.Add(_consent);
        _root.Children.Add(_error);

        // Caps the dialog height at 520 so long consent or error text scrolls instead of growing
        // the dialog.
        Content = new ScrollViewer { Content = _root, MaxHeight = 520 };

        // Hide the picker area until the ticket list has loaded (or failed).
        _tickets.Visibility = Visibility.Collapsed;
        _message.Visibility = Visibility.Collapsed;

        PrimaryButtonClick += OnPrimaryClick;
        SecondaryButtonClick += OnSecondaryClick;
        Opened += OnOpened;
    }

    // === list open tickets ===

    private async void OnOpened(ContentDialog sender, ContentDialogOpenedEventArgs args)
    {
        try
        {
            // Without a configured service nothing is loaded and Send stays disabled; saving
            // locally is the only path offered.
            if (!SupportApi.IsConfigured)
            {
                ShowError("The support service is not available in this build.", offerSave: true);
                SetBusy(false);
                return;
            }

            // Task.Run keeps the lookup off the UI thread, and ConfigureAwait(true) resumes on it
            // so the controls below can be updated.
            _open = await Task.Run(() => DeviceLogsSupport.ListOpenTicketsAsync()).ConfigureAwait(true);

            _tickets.Items.Clear();
            _tickets.Items.Add(NewTicketLabel);
            foreach (var ticket in _open)
            {
                _tickets.Items.Add(ticket.Label);
            }

            _tickets.SelectedIndex = 0;   // new ticket is always safe; nothing is attached by default
            _tickets.Visibility = Visibility.Visible;
            _message.Visibility = Visibility.Visible;
            SetBusy(false);
            // This is the only place Send is enabled before any send; a failed load leaves it
            // disabled.
            IsPrimaryButtonEnabled = true;
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"SendLogsDialog: could not list tickets: {ex.Message}");
            SetBusy(false);
            // The picker stays hidden and Send stays disabled here, so only Cancel or "Save logs…"
            // remain.
            ShowError(Describe(ex), offerSave: true);
        }
    }

    // === send ===

    private async void OnPrimaryClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // The confirmation state is reached. args.Cancel is left false, so this click also closes
        // the dialog.
        if (_sent is not null)
        {
            if (_sent.TicketUri is { } url)
            {
                // Second click on a confirmation: open the ticket in the browser.
                try { await Launcher.LaunchUriAsync(url); }
                catch (Exception ex) { AppLogger.Warning($"SendLogsDialog: could not open {url}: {ex.Message}"); }
            }
            return;
        }

        // Set before the first await so it takes effect; it keeps the dialog open through
        // validation, sending and errors.
        args.Cancel = true;                 // the dialog closes only when we say so
        if (_sending)
        {
            return;
        }

        // Index 0 ("New ticket") or -1 (no selection) means no existing ticket, so createdAt is
        // null. For example, SelectedIndex 2 reads _open[1].CreatedAt.
        string? createdAt = _tickets.SelectedIndex <= 0 ? null : _open[_tickets.SelectedIndex - 1].CreatedAt;
        string message = _message.Text?.Trim() ?? "";
        bool isNew = _tickets.SelectedIndex <= 0;

        // An existing ticket may be sent with an empty message; only a new ticket requires text.
        if (isNew && message.Length == 0)
        {
            ShowError("Please describe the problem — a new ticket needs a message.", offerSave: false);
            return;
        }

        // Locks every input for the whole send; the success path never unlocks them because the
        // content is replaced.
        _sending = true;
        _error.Visibility = Visibility.Collapsed;
        IsPrimaryButtonEnabled = false;
        _tickets.IsEnabled = false;
        _message.IsEnabled = false;
        _busyText.Text = "Collecting the logs and sending them to support…";
        SetBusy(true);

        try
        {
            var sent = await Task.Run(() => DeviceLogsSupport.SendAsync(createdAt, message)).ConfigureAwait(true);
            _sent = sent;
            ShowConfirmation(sent);
        }
        catch (SupportRefusedException ex) when (ex.IsDailyLimit)
        {
            // Inputs and Send stay disabled after this branch, so retrying is blocked and only the
            // local save is offered.
            ShowError("Daily limit reached — please try again tomorrow.", offerSave: true);
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"SendLogsDialog: send failed: {ex.Message}");
            ShowError(Describe(ex), offerSave: true);
            // Other failures re-enable the inputs so the user can retry.
            _tickets.IsEnabled = true;
            _message.IsEnabled = true;
            IsPrimaryButtonEnabled = true;
        }
        finally
        {
            // Runs on every outcome, so the guard is cleared and the spinner hidden even after
            // success.
            _sending = false;
            SetBusy(false);
        }
    }

    private void ShowConfirmation(DeviceLogsSupport.Sent sent)
    {
        // Removes the picker, message box, consent and error blocks; from here on only the two
        // confirmation lines remain.
        _root.Children.Clear();

        var text = string.IsNullOrWhiteSpace(sent.Message)
            ? "Your logs were sent. A support engineer will review them and reply on the ticket."
            : sent.Message;
        _root.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        // Size uses integer division, so 5000 bytes shows "4 KB" and anything under 1024 bytes
        // shows "0 KB".
        _root.Children.Add(new TextBlock
        {
            Text = $"{sent.FileName ?? "logs"} · {sent.Size / 1024} KB · {(sent.Verified ? "signed by this device" : "unverified")}"
                   + (sent.NewTicket ? " · new ticket" : ""),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
            FontSize = 12,
        });

        Title = "Logs sent";
        // An empty text hides the primary button when the service returned no ticket link.
        PrimaryButtonText = sent.TicketUri is null ? "" : "Open support ticket";
        IsPrimaryButtonEnabled = sent.TicketUri is not null;
        // Hides "Save logs…" even if an earlier error had offered it.
        SecondaryButtonText = "";
        CloseButtonText = "Close";
        DefaultButton = ContentDialogButton.Close;
    }

    // === save fallback ===

    private async void OnSecondaryClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Saving never closes the dialog; the user can still send or cancel afterwards.
        args.Cancel = true;
        try
        {
            var app = Microsoft.UI.Xaml.Application.Current as App;
            // With no main window the picker cannot be parented, so the click silently does
            // nothing.
            if (app?.MainWindow is not { } window)
            {
                return;
            }

            var picker = new FileSavePicker { SuggestedStartLocation = PickerLocationId.Downloads };
            // The upload file name is reused with its extension stripped; the picker then applies
            // the .txt choice below.
            picker.SuggestedFileName = Path.GetFileNameWithoutExtension(
                DeviceLogsSupport.UploadFileName(GlobalSettings.GetDeviceName(), Timestamper.GetTimestamp()));
            picker.FileTypeChoices.Add("Text file", new List<string> { ".txt" });
            picker.DefaultFileExtension = ".txt";

            // Pickers can't parent off a plain ContentDialog — root them at the app window.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));

            var file = await picker.PickSaveFileAsync();
            if (file is null)
            {
                return;                       // user cancelled the picker
            }

            SetBusy(true);
            _busyText.Text = "Collecting the logs…";
            // The report is built off the UI thread only after a file is chosen, so cancelling the
            // picker costs nothing.
            byte[] bytes = await Task.Run(() => DeviceLogReport.BuildAsync()).ConfigureAwait(true);
            await FileIO.WriteBytesAsync(file, bytes);

            AppLogger.Info($"SendLogsDialog: report saved to {file.Path} ({bytes.Length} bytes)");
            _error.Visibility = Visibility.Collapsed;
            // The success message reuses the busy row, with the ring stopped but the text kept
            // visible.
            _busyText.Text = $"Saved to {file.Path}. Attach it to an e-mail to {BrandSettings.SupportEmail}.";
            _busy.IsActive = false;
            _busyText.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"SendLogsDialog: save failed: {ex.Message}");
            SetBusy(false);
            ShowError($"Could not save the logs: {ex.Message}", offerSave: true);
        }
        finally
        {
            // Stops the ring on every path; on success SetBusy(false) is not called, so the ring
            // stays visible but inactive.
            _busy.IsActive = false;
        }
    }

    // === error / busy helpers ===

    /// <summary>Show a readable message. With <paramref name="offerSave"/> also enable "Save logs…".</summary>
    private void ShowError(string text, bool offerSave)
    {
        // Repeated calls replace the text. The secondary button is never removed here, so once
        // offered it stays offered.
        _error.Text = text;
        _error.Visibility = Visibility.Visible;
        if (offerSave)
        {
            SecondaryButtonText = "Save logs…";
        }
    }

    /// <summary>
    /// Ring and text are shown or hidden together; callers that want text without a spinning ring
    /// adjust them afterwards.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy.IsActive = busy;
        _busy.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        _busyText.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Map an exception to a friendly one-liner; the service sends its own text when it has one.</summary>
    private static string Describe(Exception ex) => ex switch
    {
        SupportRefusedException refused => refused.ServerMessage,   // always user-facing
        ArgumentException => ex.Message,                            // bad input we raised ourselves
        InvalidOperationException => ex.Message,                     // e.g. "no ticket could be found…"
        _ => $"The support service could not be reached ({ex.GetType().Name}). Check the connection and try again, or save the logs and e-mail them.",
    };
}
