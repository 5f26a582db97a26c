/*
 * Defines the app's display modes and the three-valued status of a permission.
 */
using System.Diagnostics.CodeAnalysis;
using Windows.Storage;
using WinRT.Interop;
using Torderio.App.Authentication;
using Torderio.App.Backend;
using Torderio.App.DataSync;
using Torderio.App.Lifecycle;
using Torderio.App.Logging;
using Torderio.App.Loop;
using Torderio.App.Settings;
using Torderio.App.Updater;
using Torderio.App.Utils;
namespace Torderio.App.ViewModels;

/// <summary>
/// Three members share their names with AppState members: MonitoringDisabled, SubscriptionExpired
/// and DeviceRemovedFromAccount.
/// </summary>
public enum AppMode
{
    OfflineMode,
    DebugMode,
    Normal,
    Error,
    MonitoringDisabled,
    SubscriptionExpired,
    DeviceRemovedFromAccount
}

/// <summary>
/// Pending is a third value alongside Granted and Denied.
/// </summary>
public enum PermissionStatus
{
    Granted,
    Denied,
    Pending
}
