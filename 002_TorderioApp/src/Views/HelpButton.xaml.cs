using System;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Torderio.App.Logging;

namespace Torderio.App.Views;

/// <summary>
/// The shared "Help?" link shown above every Create / Join wizard step. Clicking it opens the
/// <see cref="RegistrationHelpView"/> walkthrough by navigating the hosting Frame.
/// </summary>
public sealed partial class HelpButton : UserControl
{
    public HelpButton()
    {
        InitializeComponent();
    }

    private void OnHelpClick(object sender, RoutedEventArgs e)
    {
        // Any failure is logged rather than rethrown, so a broken navigation never escapes the
        // click handler.
        try
        {
            // Walk up to the hosting Frame (RegisterView's, or RegistrationHelpView's own) and
            // navigate to the walkthrough. Frame back-stack handles the return.
            Frame? hostingFrame = FindHostFrame();
            if (hostingFrame is null)
            {
                AppLogger.Warning("HelpButton: no hosting Frame — cannot open the help page");
                return;
            }

            // Skipping re-navigation keeps the back stack from gaining a duplicate walkthrough
            // entry when the link is clicked on the help page itself.
            if (hostingFrame.Content is RegistrationHelpView)
            {
                return; // already there
            }

            hostingFrame.Navigate(
                typeof(RegistrationHelpView),
                parameter: null,
                infoOverride: new DrillInNavigationTransitionInfo());
        }
        catch (Exception ex)
        {
            AppLogger.Error($"HelpButton.OnHelpClick threw: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the nearest Frame ancestor, starting with the control itself; null when the control
    /// is not yet in a visual tree or no Frame encloses it.
    /// </summary>
    private Frame? FindHostFrame()
    {
        DependencyObject? node = this;
        while (node is not null)
        {
            if (node is Frame frame)
            {
                return frame;
            }
            node = VisualTreeHelper.GetParent(node);
        }
        return null;
    }
}
