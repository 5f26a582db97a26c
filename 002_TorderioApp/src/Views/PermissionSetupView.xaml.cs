using Microsoft.UI.Xaml.Controls;

namespace Torderio.App.Views;

/// <summary>
/// Post-registration consent page.
/// </summary>
public sealed partial class PermissionSetupView : Page
{
    /// <summary>
    /// The page has no content or logic yet beyond its empty layout.
    /// </summary>
    public PermissionSetupView()
    {
        InitializeComponent();
    }
}
