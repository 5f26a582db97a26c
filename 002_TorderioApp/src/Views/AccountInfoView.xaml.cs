using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Torderio.App.Settings;
using Torderio.App.Utils;

namespace Torderio.App.Views;

/// <summary>
/// "Account Info" panel: subscription status for the account this device
/// is signed in as, and this device's registered name + email +
/// operating-system version. Reads the stored
/// <see cref="GlobalSettings.GetAccountExpirationDate"/> /
/// <see cref="GlobalSettings.GetAccountEmail"/> /
/// <see cref="GlobalSettings.GetDeviceName"/> values (no network fetch on open).
/// </summary>
public sealed partial class AccountInfoView : Page
{
    public AccountInfoView()
    {
        InitializeComponent();
        Populate();
    }

    private void Populate()
    {
        DeviceNameText.Text = GlobalSettings.GetDeviceName() ?? "—";
        EmailText.Text = GlobalSettings.GetAccountEmail() ?? "—";
        SystemVersionText.Text = FormatSystemVersion();

        var expirationMs = GlobalSettings.GetAccountExpirationDate();
        ValidUntilText.Text = FormatExpirationDate(expirationMs);

        var (iconGlyph, statusText, brush) = ComputeSubscriptionStatus(expirationMs);
        StatusIcon.Glyph = iconGlyph;
        StatusIcon.Foreground = brush;
        StatusText.Text = statusText;
        StatusText.Foreground = brush;
    }

    /// <summary>
    /// e.g. "Windows 11 (10.0.26100)" / "Windows 10 (10.0.19045)". Build 22000 is
    /// the first Windows 11 build.
    /// </summary>
    private static string FormatSystemVersion()
    {
        var version = Environment.OSVersion.Version;
        var os = version.Build >= 22000 ? "Windows 11" : "Windows 10";
        return $"{os} ({version.Major}.{version.Minor}.{version.Build})";
    }

    private static string FormatExpirationDate(long expirationMs)
    {
        // Zero or negative means no expiration is stored; the same rule drives the status row
        // below.
        if (expirationMs <= 0)
        {
            return "—";
        }

        // A full month name and a 4-digit year, in local time.
        var date = DateTimeOffset.FromUnixTimeMilliseconds(expirationMs).LocalDateTime;
        return date.ToString("MMMM d, yyyy");
    }

    /// <summary>
    /// active / expiring ≤7 days / expired / never paid, each with its own
    /// Segoe Fluent Icons glyph and color.
    /// </summary>
    private static (string Glyph, string StatusText, Brush Brush) ComputeSubscriptionStatus(long expirationMs)
    {
        if (expirationMs <= 0)
        {
            return (Glyph: "\uE946", StatusText: "No subscription on file", Brush: new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x60, 0x60, 0x60)));
        }

        var expiresAt = DateTimeOffset.FromUnixTimeMilliseconds(expirationMs);
        // TrustedTime.Now is treated as UTC here; if it returns local time, the day count shifts
        // by the UTC offset.
        var now = new DateTimeOffset(TrustedTime.Now, TimeSpan.Zero);
        // Fractional days: expiry 36 hours away gives 1.5, so it shows "Expires Soon"; exactly 7.0
        // days also shows "Expires Soon", since only more than 7 counts as active.
        var daysLeft = (expiresAt - now).TotalDays;

        if (daysLeft > 7)
        {
            return (Glyph: "\uE73E", StatusText: "Active", Brush: new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x10, 0x88, 0x10)));
        }

        // At zero or below, the expiry moment has passed, even if the displayed date is still
        // today in local time.
        if (daysLeft > 0)
        {
            return (Glyph: "\uE7BA", StatusText: "Expires Soon", Brush: new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xCA, 0x5B, 0x00)));
        }

        // Colors are fixed ARGB values rather than theme resources, so they do not follow light or
        // dark theme.
        return (Glyph: "\uE711", StatusText: "Expired", Brush: new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xC4, 0x2B, 0x1C)));
    }
}
