using System.Net.Http;
using Torderio.App.Backend;

namespace Torderio.App.DataSync;

/// <summary>
/// Which upload failures count against a row (an answer from the server) and which only mean "try
/// later" (no answer, throttling, a local error), and how long to wait between attempts.
/// </summary>
public static class UploadPolicy
{
    public static UploadOutcome Classify(Exception e)
    {
        if (e is ServerCommException { Kind: ServerCommErrorKind.InvalidImageData })
            return new UploadOutcome(UploadOutcomeKind.Rejected);
        var status = e switch
        {
            ServerCommException s => s.Status,
            HttpRequestException h => (int?)h.StatusCode,
            _ => null,
        };
        return status is int st ? FromStatus(st) : UploadOutcome.NoAnswer;
    }

    /// <summary>2xx uploaded; 408 and 429 are no answer; any other status is a rejection.</summary>
    public static UploadOutcome FromStatus(int status) => status switch
    {
        >= 200 and < 300 => UploadOutcome.Uploaded,
        408 or 429 => UploadOutcome.NoAnswer,
        _ => new UploadOutcome(UploadOutcomeKind.Rejected, status),
    };

    /// <summary>
    /// Two or more rows that all got a 5xx are an outage: none of them counts. A lone row, a mix
    /// with other outcomes, and 4xx rows are left as they are.
    /// </summary>
    public static void TreatUniformServerErrorsAsOutage(Dictionary<string, UploadOutcome> outcomes)
    {
        if (outcomes.Count < 2 || !outcomes.Values.All(o => o is { Kind: UploadOutcomeKind.Rejected, Status: >= 500 and < 600 }))
            return;
        foreach (var key in outcomes.Keys.ToList())
            outcomes[key] = UploadOutcome.NoAnswer;
    }

    /// <summary>No wait before the first attempt, then 1, 2 and 4 minutes, then 5 minutes flat.</summary>
    public static TimeSpan BackoffAfter(int attempt) =>
        attempt <= 0 ? TimeSpan.Zero : TimeSpan.FromMinutes(Math.Min(1 << Math.Min(attempt - 1, 3), 5));
}
