/*
 * Fills the Help page's text and links from brand settings when the page is built, and opens a
 * send-logs dialog on demand. The send button is enabled only while the session manager reports an
 * active session, checked at construction and again after each dialog attempt.
 */
using System;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Torderio.App.Authentication;
using Torderio.App.Brand;
using Torderio.App.Logging;

namespace Torderio.App.Views;

/// <summary>The main window's Help page: support contact and send logs.</summary>
public sealed partial class HelpView : Page
{
    public HelpView()
    {
        InitializeComponent();

        string brandName = BrandSettings.DisplayName;
        string supportEmail = BrandSettings.SupportEmail;

        TaglineText.Text = $"We're here to help you get the most out of {brandName}";

        SupportPageLink.NavigateUri = new Uri(BrandSettings.SupportUrl);
        SupportEmailLink.Content = supportEmail;
        SupportEmailLink.NavigateUri = new Uri("mailto:" + supportEmail);

        SendLogsText.Text =
            $"Attach this computer's {brandName} logs to a support ticket so we can see what went wrong. "
            + "Personal details such as e-mail addresses are removed first.";

        // Know a person before collecting logs from their account.
        SendLogsButton.IsEnabled = SessionManager.Shared.State == AuthState.Session;
    }

    private async void OnSendLogsClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Already-open dialog can't be shown twice; disable while it's up.
            SendLogsButton.IsEnabled = false;
            // The dialog is given this page's XamlRoot so it shows in the same window.
            await new SendLogsDialog(XamlRoot).ShowAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error($"HelpView.OnSendLogsClick threw: {ex.Message}");
        }
        finally
        {
            // Re-reads the session state instead of restoring true, so a sign-out during the
            // dialog leaves the button disabled; this runs even when showing the dialog throws.
            SendLogsButton.IsEnabled = SessionManager.Shared.State == AuthState.Session;
        }
    }
}
