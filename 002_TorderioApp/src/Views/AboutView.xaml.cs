/*
 * Fills the About page's text fields from brand settings and the running OS, and points the two
 * legal links at brand-configured addresses.
 */
using System;
using Microsoft.UI.Xaml.Controls;
using Torderio.App.Brand;
using Torderio.App.Utils;

namespace Torderio.App.Views;

/// <summary>
/// Static About panel: brand identity, version info, and legal links.
/// </summary>
public sealed partial class AboutView : Page
{
    public AboutView()
    {
        InitializeComponent();

        var brand = BrandSettings.DisplayName;
        HeaderText.Text = "About " + brand;

        VersionText.Text = BrandSettings.VersionDisplay;
        BuildText.Text = BrandSettings.BuildNumber;
        // e.g. "Windows 10.26100+"
        PlatformText.Text = $"Windows {Environment.OSVersion.Version.Major}.{Environment.OSVersion.Version.Build}+";
        CopyrightText.Text = $"© {TrustedTime.Now.Year} {brand}. All rights reserved.";

        // new Uri throws for a string that is not a valid absolute URI, so a bad configured URL
        // fails page construction.
        PrivacyPolicyLink.NavigateUri = new Uri(BrandSettings.PrivacyPolicyUrl);
        TermsOfUseLink.NavigateUri = new Uri(BrandSettings.TermsOfUseUrl);
    }
}
