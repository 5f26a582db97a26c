/*
 * Code-behind for the dashboard page, which binds to a DashboardViewModel it owns and supplies
 * static helpers that turn risk counts, permission states and toggle flags into brushes, glyphs
 * and labels. On load it starts the view model and listens for its device-removed event. On unload
 * it detaches and disposes it. When that event fires, it shows one dialog offering to open Add or
 * Remove Programs.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Torderio.App.ViewModels;

namespace Torderio.App.Views;

public sealed partial class DashboardView : Page
{
    public DashboardViewModel ViewModel { get; } = new DashboardViewModel();

    /// <summary>
    /// True while the removal dialog is showing, so repeated events do not stack dialogs.
    /// </summary>
    private bool _removedDialogOpen;

    public DashboardView()
    {
        InitializeComponent();

        Loaded += (_, _) =>
        {
            ViewModel.Start();
            ViewModel.DeviceRemovedActionBlocked += OnDeviceRemovedActionBlocked;
        };
        // Unsubscribes before Dispose, reversing the Loaded order.
        Unloaded += (_, _) =>
        {
            ViewModel.DeviceRemovedActionBlocked -= OnDeviceRemovedActionBlocked;
            ViewModel.Dispose();
        };
    }

    /// <summary>
    /// Events raised while the dialog is open are ignored. The finally resets the flag even if
    /// showing the dialog throws.
    /// </summary>
    private async void OnDeviceRemovedActionBlocked()
    {
        if (_removedDialogOpen) return;

        _removedDialogOpen = true;
        try
        {
            // WinUI needs XamlRoot set on a ContentDialog before it can be shown.
            var dialog = new ContentDialog
            {
                Title = "Device Removed from Account",
                Content = $"This device has been removed from your {Brand.BrandSettings.DisplayName} account, " +
                          $"so this action is no longer available. Monitoring has stopped. " +
                          $"Please uninstall {Brand.BrandSettings.DisplayName} using Windows Add or Remove Programs.",
                PrimaryButtonText = "Uninstall",
                CloseButtonText = "OK",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot
            };

            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                ViewModel.OpenAddRemoveAppsCommand.Execute(null);
            }
        }
        finally
        {
            _removedDialogOpen = false;
        }
    }

    /// <summary>
    /// Any positive value, such as 3, gets the first color. Zero or a negative value gets the
    /// second. Each call creates a new brush.
    /// </summary>
    public static Brush RiskBrush(int value) => value > 0
        ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 196, 43, 28))
        : new SolidColorBrush(Windows.UI.Color.FromArgb(255, 16, 136, 16));

    public static string PermissionGlyph(PermissionStatus s) => s switch
    {
        PermissionStatus.Granted => "\uE73E",
        PermissionStatus.Denied => "\uE711",
        PermissionStatus.Pending => "\uE823",
        _ => "\uE946"
    };

    /// <summary>
    /// Granted uses the same color as a non-positive RiskBrush, and Denied uses the same color as a
    /// positive one.
    /// </summary>
    public static Brush PermissionBrush(PermissionStatus s) => new SolidColorBrush(s switch
    {
        PermissionStatus.Granted => Windows.UI.Color.FromArgb(255, 16, 136, 16),
        PermissionStatus.Denied => Windows.UI.Color.FromArgb(255, 196, 43, 28),
        PermissionStatus.Pending => Windows.UI.Color.FromArgb(255, 202, 91, 0),
        _ => Windows.UI.Color.FromArgb(255, 96, 96, 96)
    });

    /// <summary>
    /// Statuses outside the three listed get an empty label.
    /// </summary>
    public static string PermissionLabel(PermissionStatus s) => s switch
    {
        PermissionStatus.Granted => "Granted",
        PermissionStatus.Denied => "Denied",
        PermissionStatus.Pending => "Checking...",
        _ => ""
    };

    public static string AutolaunchTitle(bool enabled) => enabled ? "Disable Auto-Launch" : "Enable Auto-Launch";

    /// <summary>
    /// The parameter means updates are disabled, so true yields the "Enable" text.
    /// </summary>
    public static string AutoUpdateTitle(bool disabled) => disabled ? "Enable Automatic Update Check" : "Disable Automatic Update Check";
}
