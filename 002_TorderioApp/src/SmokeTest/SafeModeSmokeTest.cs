/*
 * Checks SafeModeDetector.ParseBootEventXml against six cases of event XML built in memory, so no
 * real event log is read. Run first gets a console, then empties its log file, then runs each case
 * and passes the result to Check, which adds to the pass or fail count. Every line goes through
 * Out, which writes it to the console and appends it to the log file. The exit code is 0 only when
 * no check failed. After a full pass, Run also prints the steps for a manual check.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Torderio.App.Tamper;

namespace Torderio.App.SmokeTest;

/// <summary>Parity of Mac's testSafeModeDetector / testParseBecameForeground /
/// testParseShutdownEvent / testRecentShutdownWindow.
/// Exercises <see cref="SafeModeDetector.ParseBootEventXml"/> against
/// golden event-XML. Doesn't depend on Windows Event Log.
/// Manual end-to-end: reboot Windows in Safe Mode → sign into a workspace
/// → next service tick reports the safe-mode boots with timestamps in
/// the tamper payload.</summary>
public static class SafeModeSmokeTest
{
    // See SmokeTestRunner.cs for why both exports are required.
    [DllImport("kernel32.dll")] private static extern bool AttachConsole(int processId);
    [DllImport("kernel32.dll")] private static extern bool AllocConsole();
    /// <summary>
    /// -1 is the Win32 value that tells AttachConsole to use the console of the parent process.
    /// </summary>
    private const int ATTACH_PARENT_PROCESS = -1;

    /// <summary>
    /// A fixed name under the temp directory, so each run overwrites the log of the last one.
    /// </summary>
    private static readonly string OutputFilePath =
        Path.Combine(Path.GetTempPath(), "torderio-safemode-smoketest.log");

    /// <summary>Returns 0 on success, 1 on any failed assertion.</summary>
    public static int Run()
    {
        // Attaches to the console of the launching shell if there is one, and otherwise creates a
        // new console, so that Console.WriteLine output is visible.
        if (!AttachConsole(ATTACH_PARENT_PROCESS))
            AllocConsole();
        // Empties the log before the first Out call, because Out only appends.
        File.WriteAllText(OutputFilePath, string.Empty);

        Out("SafeModeDetector smoke test — exercising ParseBootEventXml on hand-crafted XML");
        Out("");

        // Both counters are passed by ref to Check, which raises exactly one of them per
        // assertion.
        int passed = 0, failed = 0;

        // === T1 — normal boot (BootMode=0): not safe-mode, StartTime parsed ===
        var t1Xml = BuildXml(bootMode: "0", startTime: "2026-06-02T15:00:00.123Z");
        // The result is a pair: a safe-mode flag and a nullable start time.
        var (t1IsSafe, t1Start) = SafeModeDetector.ParseBootEventXml(t1Xml);
        Check("T1.a normal boot: isSafeMode == false", !t1IsSafe, ref passed, ref failed);
        // Only the year and month are compared, so the test does not depend on how the parser
        // handles fractional seconds.
        Check("T1.b normal boot: StartTime parsed",
            t1Start.HasValue && t1Start.Value.Year == 2026 && t1Start.Value.Month == 6,
            ref passed, ref failed);
        // The 'Z' suffix must give a DateTimeKind.Utc value, not a local or unspecified one.
        Check("T1.c normal boot: StartTime is UTC",
            t1Start.HasValue && t1Start.Value.Kind == DateTimeKind.Utc,
            ref passed, ref failed);

        // === T2 — safe-mode boot (BootMode=1): isSafeMode true ===
        var t2Xml = BuildXml(bootMode: "1", startTime: "2026-06-02T15:30:00Z");
        var (t2IsSafe, t2Start) = SafeModeDetector.ParseBootEventXml(t2Xml);
        Check("T2.a safe-mode boot 1: isSafeMode == true", t2IsSafe, ref passed, ref failed);
        Check("T2.b safe-mode boot 1: StartTime present", t2Start.HasValue, ref passed, ref failed);

        // === T3 — safe-mode-with-networking (BootMode=2): also isSafeMode ===
        var t3Xml = BuildXml(bootMode: "2", startTime: "2026-06-02T16:00:00Z");
        // Together, T1 to T3 fix BootMode 0 as a normal boot and both 1 and 2 as safe mode.
        var (t3IsSafe, _) = SafeModeDetector.ParseBootEventXml(t3Xml);
        Check("T3 safe-mode boot 2: isSafeMode == true", t3IsSafe, ref passed, ref failed);

        // === T4 — malformed XML doesn't throw; returns (false, null) ===
        try
        {
            // The try block turns a thrown exception into one recorded failure, so the remaining
            // cases still run.
            var (t4IsSafe, t4Start) = SafeModeDetector.ParseBootEventXml("<<<not valid xml");
            // This check can only be reached if the call did not throw, so it passes with a
            // constant true.
            Check("T4.a malformed XML: doesn't throw", true, ref passed, ref failed);
            Check("T4.b malformed XML: isSafeMode == false", !t4IsSafe, ref passed, ref failed);
            Check("T4.c malformed XML: StartTime == null", !t4Start.HasValue,
                ref passed, ref failed);
        }
        catch (Exception ex)
        {
            Check($"T4 malformed XML: doesn't throw (got {ex.GetType().Name})", false,
                ref passed, ref failed);
        }

        // === T5 — missing BootMode data node → not safe-mode ===
        var t5Xml = BuildXml(bootMode: null, startTime: "2026-06-02T17:00:00Z");
        // A null bootMode makes BuildXml leave out the BootMode Data element entirely.
        var (t5IsSafe, _) = SafeModeDetector.ParseBootEventXml(t5Xml);
        Check("T5 missing BootMode node: isSafeMode == false", !t5IsSafe, ref passed, ref failed);

        // === T6 — empty BootMode value → not safe-mode ===
        var t6Xml = BuildXml(bootMode: "", startTime: "2026-06-02T18:00:00Z");
        // Unlike T5, the element is present here but its text is empty.
        var (t6IsSafe, _) = SafeModeDetector.ParseBootEventXml(t6Xml);
        Check("T6 empty BootMode value: isSafeMode == false", !t6IsSafe, ref passed, ref failed);

        Out("");
        Out($"Result: {passed} passed, {failed} failed.");
        Out("");

        // The manual steps are printed only when every automated check passed.
        if (failed == 0)
        {
            Out("=== Manual verification still required ===");
            Out("ParseBootEventXml is the only novel logic — EventLog read + cursor I/O were");
            Out("verified end-to-end via the EventLogCleared test on the same Reader pattern.");
            Out("For a full safe-mode end-to-end check, the steps are:");
            Out("  1. Hold Shift while clicking Restart in the Windows Start menu.");
            Out("  2. Troubleshoot -> Advanced options -> Startup Settings -> Restart.");
            Out("  3. Press F4 for Safe Mode. Sign in.");
            Out("  4. Launch JaltaTec (or wait for the service to spawn it).");
            Out("  5. Expect within ~1s:");
            Out("       [CRT] SafeModeDetector: 1 new safe-mode boot(s) — reporting");
            Out("       [WRN] Tamper recorded: ... detected that Safe mode was used 1 times since ...");
            Out("  6. Reboot normally; confirm subsequent normal boots do NOT fire the tamper.");
        }

        return failed > 0 ? 1 : 0;
    }

    /// <summary>Builds a synthetic kernel-general (12) event XML with the
    /// supplied BootMode value; a null value leaves the BootMode node out.</summary>
    private static string BuildXml(string? bootMode, string startTime)
    {
        // Either an empty string or one Data line ending in a newline, placed between MinorVersion
        // and StartTime; startTime is inserted into the XML as is, with no escaping.
        var bootModeNode = bootMode is null ? "" : $"    <Data Name='BootMode'>{bootMode}</Data>\n";
        return
@"<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'>
  <System>
    <Provider Name='Microsoft-Windows-Kernel-General' />
    <EventID>12</EventID>
    <TimeCreated SystemTime='2026-06-02T15:00:00Z' />
  </System>
  <EventData>
    <Data Name='MajorVersion'>10</Data>
    <Data Name='MinorVersion'>0</Data>
" + bootModeNode +
@"    <Data Name='StartTime'>" + startTime + @"</Data>
  </EventData>
</Event>";
    }

    /// <summary>
    /// Prints PASS or FAIL in front of the description and raises the matching counter.
    /// </summary>
    private static void Check(string description, bool passed, ref int passes, ref int failures)
    {
        if (passed) { Out("  PASS  " + description); passes++; }
        else { Out("  FAIL  " + description); failures++; }
    }

    private static void Out(string s)
    {
        Console.WriteLine(s);
        // If the file append fails, the error is swallowed, so a log-file problem never stops the
        // test; the console line has already been written.
        try { File.AppendAllText(OutputFilePath, s + Environment.NewLine); }
        catch { }
    }
}
