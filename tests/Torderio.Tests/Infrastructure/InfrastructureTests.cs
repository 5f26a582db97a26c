using System.Reflection;
using System.Text.Json.Nodes;
using Torderio.App.Brand;
using Torderio.App.KeepAlive;
using Torderio.App.Settings;
using Torderio.App.Utils;

namespace Torderio.Tests.Infrastructure;

[Collection("global")]
public class InfrastructureTests
{
    internal static string WithAnchor(Action<JsonObject> edit)
    {
        var path = Path.Combine(TestEnvironment.Root, $"anchor-{Guid.NewGuid():N}");
        TrustedTime.AnchorFilePathOverrideForTesting = path;
        TrustedTime.ResetForTesting();
        TrustedTime.RecordSuccessfulAwsCall();
        var anchor = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        edit(anchor);
        File.WriteAllText(path, anchor.ToJsonString());
        TrustedTime.ResetForTesting();
        TrustedTime.Initialize();
        return path;
    }

    [Fact]
    public void TrustedTime_honours_an_anchor_only_from_the_same_boot_and_distrusts_drift()
    {
        try
        {
            // Same boot, anchored ten minutes in the past: Now follows the anchor, not the wall clock.
            WithAnchor(a => a["anchorUtcMs"] = a["anchorUtcMs"]!.GetValue<long>() - 600_000);
            Assert.True(TrustedTime.IsClockTrusted);
            Assert.Equal(DateTimeKind.Utc, TrustedTime.Now.Kind);
            Assert.InRange((DateTime.UtcNow - TrustedTime.Now).TotalSeconds, 590, 610);
            Assert.True(TrustedTime.HandleClockChanged());
            Assert.False(TrustedTime.IsClockTrusted);

            // Another boot: ignored, untrusted, Now tracks the wall clock.
            WithAnchor(a => a["bootTimeUtcMs"] = a["bootTimeUtcMs"]!.GetValue<long>() - 7_200_000);
            Assert.False(TrustedTime.IsClockTrusted);
            Assert.InRange((TrustedTime.Now - DateTime.UtcNow).TotalSeconds, -2, 2);
            Assert.False(TrustedTime.HandleClockChanged());
        }
        finally
        {
            TrustedTime.AnchorFilePathOverrideForTesting = null;
            TrustedTime.ResetForTesting();
        }
    }

    [Fact]
    public void GlobalSettings_round_trip_through_the_file_with_risk_classes()
    {
        GlobalSettings.Load();
        GlobalSettings.SetAccountEmail("owner@example.com");
        GlobalSettings.SetImagesPerMonth(1234);
        GlobalSettings.SetConfidenceThreshold(0.4f);
        GlobalSettings.SetRiskClassesJson("""{"weapon":true,"text":false,"odd":"x"}""");

        // A new process: the in-memory store is gone and the file is read again.
        typeof(GlobalSettings).GetField("_loaded", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        ((System.Collections.IDictionary)typeof(GlobalSettings)
            .GetField("_values", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
        GlobalSettings.Load();

        Assert.Equal("owner@example.com", GlobalSettings.GetAccountEmail());
        Assert.Equal(1234, GlobalSettings.GetImagesPerMonth());
        Assert.Equal(0.4f, GlobalSettings.GetConfidenceThreshold());
        var classes = GlobalSettings.GetRiskClasses();
        Assert.Equal(2, classes.Count);
        Assert.True(classes["weapon"]);
        Assert.False(classes["text"]);

        GlobalSettings.SetRiskClassesJson("{not json");
        Assert.Empty(GlobalSettings.GetRiskClasses());
    }

    [Fact]
    public void MetricsCounter_counts_only_the_last_24_hours()
    {
        MetricsCounter.ClearAllForTesting();
        MetricsCounter.IncrementTamperCount(TrustedTime.Now.AddHours(-25));
        MetricsCounter.IncrementTamperCount(TrustedTime.Now.AddHours(-23));
        MetricsCounter.IncrementTamperCount(TrustedTime.Now);

        Assert.Equal(2, MetricsCounter.GetTamperCount());
        Assert.Equal(2, GlobalSettings.GetLongArray("tamperCountList").Length);
    }

    [Fact]
    public void ServiceLauncher_marker_files_live_in_ProgramData()
    {
        var deviceUuid = Path.Combine(BrandSettings.ProgramDataDirectory, "deviceUUID");
        ServiceLauncher.MarkSetupComplete("device-1");
        Assert.Equal("device-1", File.ReadAllText(deviceUuid));

        ServiceLauncher.EnableAutoLaunch();
        ServiceLauncher.InitializeAutoLaunchDefault();
        Assert.False(ServiceLauncher.IsAutoLaunchEnabled());
        ServiceLauncher.EnableAutoLaunch();
        ServiceLauncher.InitializeAutoLaunchDefault();
        Assert.True(ServiceLauncher.IsAutoLaunchEnabled());

        ServiceLauncher.PauseForUpgrade();
        Assert.True(ServiceLauncher.IsUpgradeInProgress());
        ServiceLauncher.ResumeAfterUpgrade();
        Assert.False(ServiceLauncher.IsUpgradeInProgress());
    }
}
