/*
 * Lists the app's lifecycle states, covering initialization, capturing, expired subscription,
 * device removal and disabled monitoring.
 */
namespace Torderio.App.Lifecycle;

public enum AppState
{
    Initialization,
    Capturing,
    SubscriptionExpired,
    DeviceRemovedFromAccount,
    MonitoringDisabled,
}
