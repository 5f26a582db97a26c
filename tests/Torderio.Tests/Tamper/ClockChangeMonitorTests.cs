using Torderio.App.DataSync;
using Torderio.App.Tamper;
using Torderio.App.Utils;
using Torderio.Tests.Infrastructure;

namespace Torderio.Tests.Tamper;

[Collection("global")]
public class ClockChangeMonitorTests
{
    [Fact]
    public async Task A_clock_change_past_the_threshold_records_one_date_or_time_tamper()
    {
        AppDb.EnsureCreated();
        // Each call purges captures and resets the timeline first, so the count covers only the
        // tampers from that one clock change.
        async Task<int> DateOrTimeTampersAfterClockChange()
        {
            AppDb.PurgeAllCaptures("test setup");
            TamperTimeline.ResetForTesting();
            await ClockChangeMonitor.OnTimeChangedAsync();
            using var ctx = AppDb.CreateContext();
            return ctx.Tampers.Count(t => t.TamperMessage == new TamperType.DateOrTimeChanged().Message);
        }

        try
        {
            // Within the threshold of the anchor: the clock stays trusted.
            InfrastructureTests.WithAnchor(_ => { });
            Assert.Equal(0, await DateOrTimeTampersAfterClockChange());

            // Anchored ten minutes in the past: the wall clock has drifted.
            InfrastructureTests.WithAnchor(a => a["anchorUtcMs"] = a["anchorUtcMs"]!.GetValue<long>() - 600_000);
            // 600_000 ms is ten minutes.
            Assert.Equal(1, await DateOrTimeTampersAfterClockChange());
        }
        finally
        {
            // Cleared before the reset so later tests in the shared collection read the default
            // anchor file.
            TrustedTime.AnchorFilePathOverrideForTesting = null;
            TrustedTime.ResetForTesting();
        }
    }
}
