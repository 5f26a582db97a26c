using Microsoft.UI.Xaml.Controls;
using Torderio.App.Brand;

namespace Torderio.App.Views;

/// <summary>First-run setup view shown before the user registers.</summary>
public sealed partial class InitializationView : Page
{
    public InitializationView()
        => InitializeComponent();

    /// <summary>The product name, derived from the stamped build identity.</summary>
    public string BrandName => BrandSettings.DisplayName;
}
