using System;
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Torderio.App.Brand;

namespace Torderio.App.Views;

/// <summary>
/// Brand logo + display name header for the registration pages (collect info + checking status),
/// so first-time linkers see which product they are setting up. The display name is shown in two
/// parts: a bold leading portion matching the original single word, plus a regular remainder
/// (e.g. "Torderio for Windows" -> "Torderio" + " for Windows").
/// </summary>
public sealed partial class RegistrationHeader : UserControl
{
    public RegistrationHeader()
    {
        this.InitializeComponent();

        // The logo is read from the app's install directory and is optional; a missing file
        // collapses the image instead of showing an empty 40x40 box.
        string logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Logo.png");
        if (File.Exists(logoPath))
        {
            this.LogoImage.Source = new BitmapImage(new Uri(logoPath));
        }
        else
        {
            // No logo asset: leave the header text-only.
            this.LogoImage.Visibility = Visibility.Collapsed;
        }

        string displayName = BrandSettings.DisplayName;
        string firstWord = BrandSettings.FirstWord;
        // Ordinal match only; when the display name does not begin with the first word, the whole
        // name is shown in bold and the remainder is left empty.
        if (displayName.StartsWith(firstWord, StringComparison.Ordinal))
        {
            this.FirstWordRun.Text = firstWord;
            // For example "Torderio for Windows" with first word "Torderio" leaves " for Windows",
            // keeping the leading space.
            this.RestRun.Text = displayName.Substring(firstWord.Length);
        }
        else
        {
            this.FirstWordRun.Text = displayName;
            this.RestRun.Text = string.Empty;
        }
    }
}
