using System.Net;
using System.Net.Sockets;
using Torderio.App.Backend;
using Torderio.App.DataSync;
using Xunit;

namespace Torderio.Tests.DataSync;

public class UploadPolicyTests
{
    [Fact]
    public void Classify_counts_server_answers_but_not_missing_ones()
    {
        // A 500 wrapped inside a presign failure still counts as a server rejection with that
        // status.
        var wrapped500 = ServerCommException.FailedToGetPresignedUrls(new HttpRequestException("500", null, HttpStatusCode.InternalServerError));
        Assert.Equal(new UploadOutcome(UploadOutcomeKind.Rejected, 500), UploadPolicy.Classify(wrapped500));
        Assert.Equal(UploadOutcomeKind.Rejected, UploadPolicy.Classify(ServerCommException.InvalidImageData("x")).Kind);
        // Per this test, a 429 on upload counts as no answer, not as a rejection.
        Assert.Equal(UploadOutcome.NoAnswer, UploadPolicy.Classify(ServerCommException.UploadFailed(429)));
        // A socket failure carries no HTTP status, so nothing was answered.
        var noRoute = ServerCommException.FailedToGetPresignedUrls(new HttpRequestException("no route", new SocketException(10065)));
        Assert.Equal(UploadOutcome.NoAnswer, UploadPolicy.Classify(noRoute));
    }

    [Fact]
    public void All_5xx_batch_is_an_outage_but_a_mixed_batch_counts()
    {
        var outage = new Dictionary<string, UploadOutcome> { ["a"] = UploadPolicy.FromStatus(500), ["b"] = UploadPolicy.FromStatus(503) };
        // When every outcome in a batch is a 5xx, the server is taken as down and none of them
        // count.
        UploadPolicy.TreatUniformServerErrorsAsOutage(outage);
        Assert.All(outage.Values, o => Assert.Equal(UploadOutcome.NoAnswer, o));

        var mixed = new Dictionary<string, UploadOutcome> { ["a"] = UploadOutcome.Uploaded, ["b"] = UploadPolicy.FromStatus(500) };
        // A single success in the batch shows the server is up, so the 500 stays a rejection.
        UploadPolicy.TreatUniformServerErrorsAsOutage(mixed);
        Assert.Equal(new UploadOutcome(UploadOutcomeKind.Rejected, 500), mixed["b"]);
    }

    [Fact]
    public void SyncBackoff_climbs_the_ladder_and_a_clean_round_resets_it()
    {
        var backoff = new SyncBackoff();
        var waits = new List<TimeSpan>();
        for (var i = 0; i < 5; i++)
        {
            backoff.BeginRound();
            backoff.ReportFailure();
            // Times are in ms. The fifth round ends at 4,000,000 with a 5-minute wait, so skipping
            // lasts through 4,299,999.
            waits.Add(backoff.EndRound(i * 1_000_000L));
        }
        // The wait doubles after each failed round and is capped at 5 minutes.
        Assert.Equal(new[] { 1.0, 2, 4, 5, 5 }, waits.Select(w => w.TotalMinutes));
        Assert.True(backoff.ShouldSkip(4_000_000L + 299_999));

        // A round with no failure resets the wait to zero and ends the skip.
        backoff.BeginRound();
        Assert.Equal(TimeSpan.Zero, backoff.EndRound(5_000_000L));
        Assert.False(backoff.ShouldSkip(5_000_000L));
    }
}
