using Torderio.App.DataSync;
using Torderio.App.Lifecycle;
using Torderio.App.Settings;
using Torderio.App.Tamper;
using Torderio.App.Utils;

namespace Torderio.Tests.Lifecycle;

[Collection("global")]
public class AppManagerTests
{
    [Fact]
    public void State_follows_the_account_settings_in_the_dashboards_order()
    {
        GlobalSettings.Load();
        var saved = (GlobalSettings.GetAccountEmail(), GlobalSettings.GetDeviceName(), GlobalSettings.GetDeviceUUID(),
            GlobalSettings.GetDeviceRemovedFromAccount(), GlobalSettings.GetMonitoringEnabled(), GlobalSettings.GetAccountExpirationDate());
        try
        {
            GlobalSettings.SetAccountEmail(null);
            Assert.Equal(AppState.Initialization, AppManager.Shared.State);

            GlobalSettings.SetAccountEmail("owner@example.com");
            GlobalSettings.SetDeviceName("Test PC");
            GlobalSettings.SetDeviceUUID("device-1");
            GlobalSettings.SetDeviceRemovedFromAccount(true);
            GlobalSettings.SetMonitoringEnabled(false);
            GlobalSettings.SetAccountExpirationDate(0);
            Assert.Equal(AppState.DeviceRemovedFromAccount, AppManager.Shared.State);

            GlobalSettings.SetDeviceRemovedFromAccount(false);
            Assert.Equal(AppState.MonitoringDisabled, AppManager.Shared.State);

            GlobalSettings.SetMonitoringEnabled(true);
            GlobalSettings.SetAccountExpirationDate(Timestamper.GetTimestamp() - 60_000);
            Assert.Equal(AppState.SubscriptionExpired, AppManager.Shared.State);

            GlobalSettings.SetAccountExpirationDate(Timestamper.GetTimestamp() + 86_400_000);
            Assert.Equal(AppState.Capturing, AppManager.Shared.State);
        }
        finally
        {
            GlobalSettings.SetAccountEmail(saved.Item1);
            GlobalSettings.SetDeviceName(saved.Item2);
            GlobalSettings.SetDeviceUUID(saved.Item3);
            GlobalSettings.SetDeviceRemovedFromAccount(saved.Item4);
            GlobalSettings.SetMonitoringEnabled(saved.Item5);
            GlobalSettings.SetAccountExpirationDate(saved.Item6);
        }
    }

    [Fact]
    public void A_real_exit_reports_the_shutdown_tamper_until_it_is_suppressed()
    {
        AppDb.EnsureCreated();
        int ShutdownTampersOnExit()
        {
            AppDb.PurgeAllCaptures("test setup");
            TamperTimeline.ResetForTesting();
            ShutdownHandler.OnRealExit();
            using var ctx = AppDb.CreateContext();
            return ctx.Tampers.Count(t => t.TamperMessage == new TamperType.Shutdown().Message);
        }

        Assert.Equal(1, ShutdownTampersOnExit());
        // The end of the Windows session is no shutdown tamper, until it is cancelled.
        ShutdownHandler.OnSessionEnding();
        Assert.Equal(0, ShutdownTampersOnExit());
        ShutdownHandler.OnSessionEndCancelled();
        Assert.Equal(1, ShutdownTampersOnExit());
        ShutdownHandler.SuppressShutdownTamper();
        Assert.Equal(0, ShutdownTampersOnExit());
    }
}
