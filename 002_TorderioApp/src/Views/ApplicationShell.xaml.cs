using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Torderio.App.Logging;

namespace Torderio.App.Views;

/// <summary>
/// Management-mode main window: a <see cref="NavigationView"/> (left nav
/// rail) whose <c>Frame</c> swaps between content-only panels
/// (<see cref="DashboardView"/>/<see cref="AccountInfoView"/>/
/// <see cref="AboutView"/>/<see cref="HelpView"/>).
/// </summary>
public sealed partial class ApplicationShell : Page
{
    public ApplicationShell()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs on Loaded because MenuItems from XAML are not ready in the constructor; setting
    /// SelectedItem raises OnSelectionChanged, which shows the first page.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Select the first item once loaded if nothing is selected yet.
        if (Nav.MenuItems.Count > 0 && Nav.SelectedItem == null)
        {
            Nav.SelectedItem = Nav.MenuItems[0];
        }
    }

    /// <summary>
    /// Each nav item carries a short destination key in its
    /// <see cref="FrameworkElement.Tag"/> (e.g. <c>"dashboard"</c>), resolved
    /// here to the page type to show.
    /// </summary>
    private void OnSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // SelectedItem can be null or a settings item that is not a NavigationViewItem; both leave
        // the current page shown.
        if (args.SelectedItem is not NavigationViewItem item)
        {
            return;
        }

        if (item.Tag is not string tag || string.IsNullOrEmpty(tag))
        {
            return;
        }

        // Each key must match a Tag in ApplicationShell.xaml; a renamed tag on either side reaches
        // the warning below and nothing navigates.
        Type? pageType = tag switch
        {
            "dashboard" => typeof(DashboardView),
            "account" => typeof(AccountInfoView),
            "about" => typeof(AboutView),
            "help" => typeof(HelpView),
            _ => null,
        };

        if (pageType is null)
        {
            AppLogger.Warning($"ApplicationShell: unknown nav tag '{tag}'");
            return;
        }

        // Navigating creates a new page instance each time, so panels like AccountInfoView re-read
        // their stored values on every visit.
        DetailFrame.Navigate(pageType, null, new SuppressNavigationTransitionInfo());
    }
}
