using Torderio.App.DataSync;
using Torderio.App.Settings;
using Torderio.App.Tamper;
using Xunit;

namespace Torderio.Tests.Tamper;

[Collection("global")]
public class TampTampTests
{
    [Fact]
    public async Task A_report_lands_as_one_event_and_one_tamper_and_a_quick_repeat_does_not()
    {
        AppDb.EnsureCreated();
        AppDb.PurgeAllCaptures("test setup");
        // Without this reset, a report from an earlier test could suppress the first report here.
        TamperTimeline.ResetForTesting();
        MetricsCounter.ClearAllForTesting();
        var tamper = new TamperType.RepeatedKillAttempts();

        Assert.NotNull(await TampTamp.ReportTamperAsync(tamper));
        // An immediate repeat returns null and stores nothing further.
        Assert.Null(await TampTamp.ReportTamperAsync(tamper));

        using var ctx = AppDb.CreateContext();
        Assert.Equal(EventType.TamperDetected, Assert.Single(ctx.Events).EventType);
        Assert.Equal(tamper.Message, Assert.Single(ctx.Tampers).TamperMessage);
    }
}
