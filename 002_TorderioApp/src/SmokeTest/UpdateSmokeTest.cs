/*
 * Runs self-checks from the command line and reports through two caller-supplied callbacks: outp
 * receives each printed line, and fail turns a message into the returned exit code.
 * UpdateSmokeTest runs the shared AppUpdater through one silent check, then dumps brand, feed,
 * last-check and staging-handoff state. RunStatus prints the same state without checking.
 * UploadPolicySmokeTest feeds hand-built exceptions and status codes to DataSync.UploadPolicy and
 * steps a SyncBackoff through failed and clean rounds. It collects the names of failing checks and
 * returns 0 only when that list stays empty.
 */
namespace Torderio.App.SmokeTest;

using Torderio.App.Brand;
using Torderio.App.Settings;
using Torderio.App.Updater;

//
// Non-interactive checks for the silent updater, reported through the caller's output callback.
//
public static class UpdateSmokeTest
{
   //
   // Runs a full silent check, the way the app does on launch, against whatever feed is configured, and
   // prints every status message. Exit 0 on UpToDate/Staged/AlreadyStaged, 2 on CouldNotDetermine, 3 on
   // RecentlyFailed; any other outcome is reported through fail.
   //
   public static async Task<int> RunCheckAsync(Action<string> outp, Func<string, int> fail)
   {
      PrintContext(outp);

      // The handler is subscribed before Initialize and CheckAsync so that status messages raised
      // by either reach outp, tagged ERR or ok according to IsError.
      AppUpdater.Shared.StatusChanged += m => outp($"  [{(m.IsError ? "ERR" : " ok")}] {m.Message}");
      AppUpdater.Shared.Initialize();

      // userRequested: false makes this the same silent check as the one on launch.
      // ConfigureAwait(false) means the rest of the method may run on a thread-pool thread, so
      // outp must work from any thread.
      UpdateCheckOutcome outcome = await AppUpdater.Shared.CheckAsync(userRequested: false).ConfigureAwait(false);
      outp($"outcome: {outcome}");

      // Only a staged outcome leaves a pending request and file in the handoff area worth showing.
      if (outcome is UpdateCheckOutcome.Staged or UpdateCheckOutcome.AlreadyStaged)
         PrintHandoff(outp);

      // For any unlisted outcome, whatever fail returns becomes this method's result.
      return outcome switch
      {
         UpdateCheckOutcome.UpToDate or UpdateCheckOutcome.Staged or UpdateCheckOutcome.AlreadyStaged => 0,
         UpdateCheckOutcome.CouldNotDetermine => 2,
         UpdateCheckOutcome.RecentlyFailed => 3,
         _ => fail($"update check ended with {outcome}"),
      };
   }

   /// <summary>
   /// Makes no update check and no network call. fail is never invoked here, so the result is
   /// always 0.
   /// </summary>
   public static int RunStatus(Action<string> outp, Func<string, int> fail)
   {
      PrintContext(outp);
      PrintHandoff(outp);
      return 0;
   }

   private static void PrintContext(Action<string> outp)
   {
      outp($"brand={BrandSettings.Name} stage={(BrandSettings.IsDevStage ? "Dev" : "Prod")} installed={BrandSettings.VersionDisplay} installedTree={BrandSettings.LooksLikeInstalledTree()}");
      outp($"feed: {UpdateFeed.AppcastUrl}");

      // The default URL is printed only when the configured feed differs from it, which flags an
      // override.
      if (UpdateFeed.AppcastUrl != UpdateFeed.DefaultAppcastUrl)
         outp($"  (override in effect; default is {UpdateFeed.DefaultAppcastUrl})");

      // The value is Unix milliseconds. 0 is shown as never; anything else is shown as a UTC
      // timestamp in round-trip "O" format.
      long last = UpdateHandoff.ReadLastCheckMs();
      outp($"lastCheck={(last == 0 ? "never" : DateTimeOffset.FromUnixTimeMilliseconds(last).UtcDateTime.ToString("O"))} autoCheckDisabled={GlobalSettings.GetIsAutoUpdateCheckingDisabled()}");
   }

   private static void PrintHandoff(Action<string> outp)
   {
      outp($"staging: {UpdateHandoff.StagingDirectory}");
      UpdateHandoff.UpdateRequest? req = UpdateHandoff.ReadPendingRequest();
      // A null request means nothing is pending, so the staged-file line below is skipped.
      outp(req == null ? "  request: none pending" : $"  request: v{req.Version} {req.FileName} size={req.Size} sha256={req.Sha256} at={req.RequestedAtUtc} by={req.RequestedBy}");

      if (req != null)
      {
         // Staged files live under StagingDirectory/Version/FileName, e.g. version "1.2.3" with
         // file "setup.exe" gives staging\1.2.3\setup.exe. exists=False means the request points
         // at a file that isn't there.
         string file = Path.Combine(UpdateHandoff.StagingDirectory, req.Version, req.FileName);
         outp($"  staged file: {file} exists={File.Exists(file)}");
      }

      // The result is read independently of the request, so a result can be shown even when no
      // request is pending.
      UpdateHandoff.UpdateResult? result = UpdateHandoff.ReadResult();
      outp(result == null ? "  result: none" : $"  result: v{result.Version} ok={result.Ok} exit={result.ExitCode} at={result.CompletedAtUtc} — {result.Message}");
   }
}

public static class UploadPolicySmokeTest
{
   /// <summary>
   /// A thin alias so the many checks below stay readable.
   /// </summary>
   internal static DataSync.UploadOutcome Classify(Exception e)
   {
      return DataSync.UploadPolicy.Classify(e);
   }
   /// <summary>
   /// Keys follow argument order as r0, r1, …, e.g. Rows(a, b) gives r0=a and r1=b. The batch
   /// checks look rows up by these keys.
   /// </summary>
   internal static Dictionary<string, DataSync.UploadOutcome> Rows(params DataSync.UploadOutcome[] o)
   {
      Dictionary<string, DataSync.UploadOutcome> ret = [];
      for (int i = 0; i < o.Length; i++)
         ret[$"r{i}"] = o[i];
      return ret;
   }

   public static int Run(Action<string> outp, Func<string, int> fail)
   {
      // The local check function appends the name of every failed assertion here. The count then
      // decides the return value.
      List<string> failures = [];
      //
      // -- Classification: what counts against a row, and what doesn't. --
      //
      check("presign 500 (wrapped) counts", Classify(Backend.ServerCommException.FailedToGetPresignedUrls(new HttpRequestException("500", null, System.Net.HttpStatusCode.InternalServerError))) is { Kind: DataSync.UploadOutcomeKind.Rejected, Status: 500 });
      check("presign 504 (Lambda timeout answered by API Gateway) counts", Classify(new HttpRequestException("504", null, System.Net.HttpStatusCode.GatewayTimeout)) is { Kind: DataSync.UploadOutcomeKind.Rejected, Status: 504 });
      check("presign 400 counts", Classify(Backend.ServerCommException.FailedToGetPresignedUrls(new HttpRequestException("400", null, System.Net.HttpStatusCode.BadRequest))) is { Kind: DataSync.UploadOutcomeKind.Rejected });
      check("S3 PUT 403 counts", Classify(Backend.ServerCommException.UploadFailed(403)) is { Kind: DataSync.UploadOutcomeKind.Rejected, Status: 403 });
      check("S3 PUT 503 counts", Classify(Backend.ServerCommException.UploadFailed(503)) is { Kind: DataSync.UploadOutcomeKind.Rejected, Status: 503 });
      check("invalid image data counts", Classify(Backend.ServerCommException.InvalidImageData("x")) is { Kind: DataSync.UploadOutcomeKind.Rejected });
      // Both 429 and 408 carry a status, yet they are expected to classify as NoAnswer, not
      // Rejected.
      check("429 throttled does not count", Classify(Backend.ServerCommException.UploadFailed(429)) is { Kind: DataSync.UploadOutcomeKind.NoAnswer });
      check("408 does not count", Classify(new HttpRequestException("408", null, System.Net.HttpStatusCode.RequestTimeout)) is { Kind: DataSync.UploadOutcomeKind.NoAnswer });
      // A socket failure has no HTTP status, so it is expected to classify as NoAnswer even when
      // wrapped.
      check("connection failure (no status) does not count", Classify(Backend.ServerCommException.FailedToGetPresignedUrls(new HttpRequestException("no route", new System.Net.Sockets.SocketException(10065)))) is { Kind: DataSync.UploadOutcomeKind.NoAnswer });
      check("client timeout does not count", Classify(new TaskCanceledException("timed out")) is { Kind: DataSync.UploadOutcomeKind.NoAnswer });
      check("DNS failure does not count", Classify(new HttpRequestException("No such host is known", new System.Net.Sockets.SocketException(11001))) is { Kind: DataSync.UploadOutcomeKind.NoAnswer });
      check("anything else thrown locally does not count", Classify(new InvalidOperationException("boom")) is { Kind: DataSync.UploadOutcomeKind.NoAnswer });
      //
      // -- Whole-batch rule --
      //
      DataSync.UploadOutcome server = DataSync.UploadPolicy.FromStatus(500);
      Dictionary<string, DataSync.UploadOutcome> outage = Rows(server, server, DataSync.UploadPolicy.FromStatus(503));
      // TreatUniformServerErrorsAsOutage changes the dictionary in place; each check reads the
      // rewritten outcomes back from it.
      DataSync.UploadPolicy.TreatUniformServerErrorsAsOutage(outage);
      check("every row 5xx = outage, nothing counted", outage.Values.All(x => x.Kind == DataSync.UploadOutcomeKind.NoAnswer));

      // A 5xx on one row among uploads is a poison row we must not outlast.
      Dictionary<string, DataSync.UploadOutcome> mixedPoison = Rows(DataSync.UploadOutcome.Uploaded, server, DataSync.UploadOutcome.Uploaded);
      DataSync.UploadPolicy.TreatUniformServerErrorsAsOutage(mixedPoison);
      check("one row 5xx among uploads = poison, counted", mixedPoison["r1"] is { Kind: DataSync.UploadOutcomeKind.Rejected });

      //
      // When the other rows got no answer at all, the rows that do have an answer still count.
      //
      Dictionary<string, DataSync.UploadOutcome> aborted = Rows(server, DataSync.UploadOutcome.NoAnswer);
      DataSync.UploadPolicy.TreatUniformServerErrorsAsOutage(aborted);
      check("5xx then the connection dropped: the 5xx row still counts", aborted["r0"] is { Kind: DataSync.UploadOutcomeKind.Rejected });

      // A single-row batch gets no grace: with one row we can't tell an outage from a poison row.
      Dictionary<string, DataSync.UploadOutcome> single = Rows(server);
      DataSync.UploadPolicy.TreatUniformServerErrorsAsOutage(single);
      check("a lone row's 5xx counts (can't tell outage from poison)", single["r0"] is { Kind: DataSync.UploadOutcomeKind.Rejected });

      // 4xx rows must never hide a real rejection, even when every row has one.
      Dictionary<string, DataSync.UploadOutcome> allFourXx = Rows(DataSync.UploadPolicy.FromStatus(403), DataSync.UploadPolicy.FromStatus(403));
      DataSync.UploadPolicy.TreatUniformServerErrorsAsOutage(allFourXx);
      check("every row 4xx still counts (a rejection, not an outage)", allFourXx["r0"] is { Kind: DataSync.UploadOutcomeKind.Rejected } && allFourXx["r1"] is { Kind: DataSync.UploadOutcomeKind.Rejected });
      //
      // -- Cooldown ladder --
      //
      int[] attempt = [1, 2, 3, 4, 5, 10];
      // Pairs up index by index with attempt, e.g. attempt 3 expects 4 minutes and attempt 10
      // expects 5. Comparison is exact double equality.
      double[] minutes = [1, 2, 4, 5, 5, 5];
      bool ok = true;

      for (int i = 0; i < attempt.Length; i++)
         ok &= DataSync.UploadPolicy.BackoffAfter(attempt[i]).TotalMinutes == minutes[i];

      check("backoff 1, 2, 4, then 5 min", ok && DataSync.UploadPolicy.BackoffAfter(0) == TimeSpan.Zero);
      //
      // A row that keeps failing reaches its 24th counted attempt 107 min after its first failure.
      //
      TimeSpan toAbandon = TimeSpan.Zero;

      // Backoffs after attempts 1 to 23 sum to 1 + 2 + 4 + 20 × 5 = 107 minutes.
      for (int a = 1; a <= 23; a++)
         toAbandon += DataSync.UploadPolicy.BackoffAfter(a);

      check($"24th counted attempt comes {toAbandon.TotalMinutes:0} min after the first (expect 107)", toAbandon.TotalMinutes == 107);
      //
      // -- Backoff between calls --
      //
      DataSync.SyncBackoff b = new();
      // One failure in a round makes EndRound(nowMs) return the hold time. ShouldSkip(nowMs) stays
      // true until nowMs reaches the round end plus that hold, so an end at 0 with 1 min skips at
      // 59 000 ms but not at 60 000 ms.
      b.BeginRound();
      b.ReportFailure();

      TimeSpan wait = b.EndRound(0);
      check("a failed round holds the next one for 1 min", wait == TimeSpan.FromMinutes(1) && b.ShouldSkip(59_000) && !b.ShouldSkip(60_000));

      b.BeginRound();
      b.ReportFailure();
      // A second consecutive failed round doubles the hold to 2 min, measured from its own end
      // time of 60 000 ms.
      check("a second failed round holds for 2 min", b.EndRound(60_000) == TimeSpan.FromMinutes(2));

      b.BeginRound();
      // A round with no ReportFailure returns zero and clears the hold, so the very next
      // millisecond is not skipped.
      check("a clean round resets the backoff", b.EndRound(200_000) == TimeSpan.Zero && !b.ShouldSkip(200_001));

      b.BeginRound();
      b.ReportFailure();
      check("after a reset the next failure starts again at 1 min", b.EndRound(300_000) == TimeSpan.FromMinutes(1));

      // As in RunCheckAsync, fail's return value becomes the exit code.
      if (failures.Count > 0)
         return fail($"{failures.Count} upload-policy check(s) failed");

      outp($"upload-policy: all checks passed");
      return 0;

      void check(string name, bool ok)
      {
         // "ok  " is padded to four characters so that names line up with those after "FAIL".
         outp((ok ? "ok  " : "FAIL") + " " + name);

         if (!ok)
            failures.Add(name);
      }
   }
}
