namespace Torderio.App.SmokeTest;

using System.Runtime.InteropServices;
using Torderio.App.Utils;
using System.Text.Json.Nodes;

/// <summary>
/// Console self-test for TrustedTime. Each step builds on the state the previous one left, so the
/// checks must run in order. Returns 0 when every check passes and 1 otherwise.
/// </summary>
public static class TrustedTimeSmokeTest
{
   private const int ATTACH_PARENT_PROCESS = -1;
   [DllImport("kernel32.dll")]
   private static extern bool AttachConsole(int processId);
   [DllImport("kernel32.dll")]
   private static extern bool AllocConsole();

   public static int Run()
   {
      // A GUI-subsystem process has no console. Attaching to the parent's console keeps the output
      // in the terminal that launched it, and a new console is opened only when there is no parent
      // console.
      if (!AttachConsole(ATTACH_PARENT_PROCESS))
      {
         AllocConsole();
      }

      // The directory name carries a fresh GUID, so each run gets its own anchor file and never
      // touches one left by an earlier run or by the installed app.
      string testDir = Path.Combine(Path.GetTempPath(), $"torderio-trustedtime-test-{Guid.NewGuid():N}");
      string testAnchor = Path.Combine(testDir, ".time_anchor");
      Directory.CreateDirectory(testDir);

      Console.WriteLine($"TrustedTime smoke test — anchor file: {testAnchor}");
      Console.WriteLine();

      int passes = 0;
      int failures = 0;

      try
      {
         // The override is set before the reset and the first Initialize, so every read and write
         // in this test goes to the temporary file.
         TrustedTime.AnchorFilePathOverrideForTesting = testAnchor;
         TrustedTime.ResetForTesting();
         if (File.Exists(testAnchor)) File.Delete(testAnchor);

         // T1: Fresh install. No anchor file. IsClockTrusted must be true (we trust until proven otherwise),
         // Now must be near UtcNow, and no anchor file should be written by the constructor.
         TrustedTime.Initialize();

         Check("T1.a fresh init: IsClockTrusted == true", TrustedTime.IsClockTrusted, ref passes, ref failures);
         Check("T1.b fresh init: no anchor file written", !File.Exists(testAnchor), ref passes, ref failures);
         Check("T1.c fresh init: Now ~= UtcNow (within 2s)",
            Math.Abs((TrustedTime.Now - DateTime.UtcNow).TotalSeconds) < 2.0,
            ref passes, ref failures);

         // T2: After a successful AWS call, Now jumps back to the AWS-derived authoritative time and the
         // anchor file exists with monotonic + boot fields populated.
         TrustedTime.RecordSuccessfulAwsCall();

         Check("T2.a after RecordSuccessfulAwsCall: IsClockTrusted == true",
            TrustedTime.IsClockTrusted, ref passes, ref failures);
         Check("T2.b anchor file exists on disk", File.Exists(testAnchor), ref passes, ref failures);

         JsonObject firstAnchor = JsonNode.Parse(File.ReadAllText(testAnchor))!.AsObject();
         Check("T2.c anchor has anchorUtcMs", firstAnchor.ContainsKey("anchorUtcMs"), ref passes, ref failures);
         Check("T2.d anchor has uptimeMs", firstAnchor.ContainsKey("uptimeMs"), ref passes, ref failures);
         Check("T2.e anchor has bootTimeUtcMs", firstAnchor.ContainsKey("bootTimeUtcMs"), ref passes, ref failures);

         long firstAnchorMs = firstAnchor["anchorUtcMs"]!.GetValue<long>();
         long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
         Check($"T2.f anchorUtcMs ~= UtcNow ms (within 5s): anchor={firstAnchorMs} now={nowMs}",
            Math.Abs(firstAnchorMs - nowMs) < 5000,
            ref passes, ref failures);

         // T3: Reload from disk, same-boot. The persisted anchor's bootTime matches the current boot, so
         // Initialize should honor it, and Now should still be near UtcNow (round-tripped through the JSON).
         TrustedTime.ResetForTesting();
         TrustedTime.Initialize();

         Check("T3.a same-boot reload: IsClockTrusted == true",
            TrustedTime.IsClockTrusted, ref passes, ref failures);
         Check("T3.b same-boot reload: Now ~= UtcNow (within 2s)",
            Math.Abs((TrustedTime.Now - DateTime.UtcNow).TotalSeconds) < 2.0,
            ref passes, ref failures);

         // T4: Hand-edit the persisted anchor to claim a different boot, simulating "this file was written
         // before the reboot we just had". The loaded anchor should be ignored, and the in-memory clock
         // re-anchored from the OS boot time. Resulting state: untrusted until the next AWS success, but
         // Now still sensible (close to UtcNow).
         firstAnchor = JsonNode.Parse(File.ReadAllText(testAnchor))!.AsObject();
         // The boot time is moved two hours earlier, so it can no longer match the current boot
         // and the anchor reads as written before a reboot.
         firstAnchor["bootTimeUtcMs"] = firstAnchor["bootTimeUtcMs"]!.GetValue<long>() - (long)TimeSpan.FromHours(2).TotalMilliseconds;
         File.WriteAllText(testAnchor, firstAnchor.ToJsonString());

         TrustedTime.ResetForTesting();
         TrustedTime.Initialize();

         Check("T4.a different-boot reload: IsClockTrusted == false (untrusted until next AWS call)",
            !TrustedTime.IsClockTrusted, ref passes, ref failures);
         Check("T4.b different-boot reload: Now still ~= UtcNow (anchor-from-boottime fallback)",
            Math.Abs((TrustedTime.Now - DateTime.UtcNow).TotalSeconds) < 2.0,
            ref passes, ref failures);

         // T5: A successful AWS call clears the untrusted state.
         TrustedTime.RecordSuccessfulAwsCall();

         Check("T5.a after RecordSuccessfulAwsCall: IsClockTrusted == true",
            TrustedTime.IsClockTrusted, ref passes, ref failures);

         // T6: HandleClockChanged with no actual drift returns false (no mode change).
         long wallMsBefore = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
         // The wall time is sampled on both sides of the call, so a failure message shows how far
         // the clock moved during the call itself.
         bool transition = TrustedTime.HandleClockChanged();
         long wallMsAfter = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

         Check($"T6.a HandleClockChanged with no drift: returns false (got {transition}, walltime moved {wallMsAfter - wallMsBefore}ms during the call)",
            !transition, ref passes, ref failures);
         Check("T6.b HandleClockChanged with no drift: IsClockTrusted stays true",
            TrustedTime.IsClockTrusted, ref passes, ref failures);

         // T7: Stale .tmp sibling doesn't break subsequent anchor writes (and isn't mistaken for the anchor).
         File.WriteAllText(testAnchor + ".tmp", "{}");
         File.Delete(testAnchor);
         TrustedTime.RecordSuccessfulAwsCall();
         Check("T7.a stale .tmp sibling doesn't break PersistAnchor",
            File.Exists(testAnchor), ref passes, ref failures);
      }
      finally
      {
         // The override and the in-memory state are cleared even when a check throws, so later
         // code in this process uses the real anchor path.
         TrustedTime.AnchorFilePathOverrideForTesting = null;
         TrustedTime.ResetForTesting();
         // Failing to clean up only gets a log line, so a locked temp directory never changes the
         // test result.
         try
         {
            Directory.Delete(testDir, recursive: true);
         }
         catch (Exception ex)
         {
            Console.WriteLine($"(cleanup: failed to remove {testDir}: {ex.Message})");
         }
      }

      Console.WriteLine();
      Console.WriteLine($"Result: {passes} passed, {failures} failed.");

      // Live clock-change detection (T8) can't be exercised without changing the OS clock, which would
      // corrupt the local anchor + the AWS-derived time. Once the automated checks pass, print manual
      // instructions instead.
      Console.WriteLine();
      // The manual steps are shown only after a clean run. Changing the OS clock on top of a
      // failing automated check would only muddy the diagnosis.
      if (failures == 0)
      {
         Console.WriteLine("=== Manual verification still required ===");
         Console.WriteLine("These cases can only be exercised against a real OS clock change.");
         Console.WriteLine("Procedure:");
         Console.WriteLine("  1. Launch JaltaTec (or TorleVex) normally.");
         Console.WriteLine("  2. Tail the log: %LocalAppData%\\JaltaTec\\logs\\app-*.log");
         Console.WriteLine("  3. Settings -> Time & language -> Date & time -> turn OFF 'Set time automatically'.");
         Console.WriteLine("     Change the time forward by 5 minutes. Apply.");
         Console.WriteLine("  4. Expect within ~1s:");
         Console.WriteLine("       [INF] ClockChangeMonitor: SystemEvents.TimeChanged fired");
         Console.WriteLine("       [CRT] TrustedTime: clock drift of ~300s detected — switching to untrusted mode");
         Console.WriteLine("       [CRT] The user changed the time or date — clock drift detected");
         Console.WriteLine("       [WRN] Tamper recorded: The user has manually set the date or time ...");
         Console.WriteLine("  5. If line #4 never shows the TimeChanged fired message, the SystemEvents shim is");
         Console.WriteLine("     dead in our WinUI 3 host — fall back to WM_TIMECHANGE on a message-only window");
         Console.WriteLine("     (same pattern as Screenshot/SessionNotificationListener.cs).");
         Console.WriteLine("  6. Set 'Set time automatically' back ON. Expect TimeChanged to fire again with");
         Console.WriteLine("     'clock change within threshold ... — clock trusted'.");
      }

      return failures == 0 ? 0 : 1;
   }

   /// <summary>
   /// Prints one PASS or FAIL line and bumps the matching counter, which the caller keeps through
   /// ref parameters.
   /// </summary>
   private static void Check(string description, bool passed, ref int passes, ref int failures)
   {
      if (passed)
      {
         Console.WriteLine($"  PASS  {description}");
         passes++;
      }
      else
      {
         Console.WriteLine($"  FAIL  {description}");
         failures++;
      }
   }
}
