using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Torderio.App.Settings;

namespace Torderio.App.SmokeTest;

/// <summary>Fixture writer for the smoke tests. Drops a shared.dat at
/// <see cref="SharedSettingsManager.Path"/> — <c>--write-test-shared-settings</c>.
///
/// Modes: <c>write</c> (default — a valid, DPAPI-wrapped file),
/// <c>tampered</c> (valid payload, invalid SHA — must surface as
/// <see cref="SharedSettingsErrorKind.FailedIntegrityCheck"/>),
/// <c>read</c> (import + one-line state report; the exit code is the
/// outcome: 0 imported, 2 missing, 3 unreadable, 4 invalid).</summary>
public static class SharedSettingsSmokeTest
{
    // See SmokeTestRunner.cs for why both exports are required.
    [DllImport("kernel32.dll")] private static extern bool AttachConsole(int processId);
    /// <summary>
    /// Same attach-then-allocate order as SmokeTestRunner, so output reaches the calling shell when
    /// there is one.
    /// </summary>
    [DllImport("kernel32.dll")] private static extern bool AllocConsole();
    private const int ATTACH_PARENT_PROCESS = -1;

    /// <summary>
    /// Separate log name from the safe-mode test, so the two fixtures never overwrite each other's
    /// output.
    /// </summary>
    private static readonly string OutputFilePath =
        Path.Combine(Path.GetTempPath(), "torderio-sharedsettings-smoketest.log");

    /// <summary>Returns 0 on success.</summary>
    public static int Run(string[] args)
    {
        if (!AttachConsole(ATTACH_PARENT_PROCESS))
            AllocConsole();
        // Cleared each run because Out only appends.
        File.WriteAllText(OutputFilePath, string.Empty);

        Out("SharedSettings smoke-test fixture writer");
        Out("");

        // args[0] is the switch itself, so the mode is args[1]; it is lowercased, so "READ" works,
        // and anything that is neither "tampered" nor "read" falls through to write.
        var mode = args.Length > 1 ? args[1].ToLowerInvariant() : "write";
        try
        {
            if (mode == "tampered")
                return WriteTampered();
            if (mode == "read")
                return ReadBack();

            // The fixed UUID makes repeated write runs carry the same device identity, unlike
            // WriteTampered, which uses a fresh Guid each time.
            var payload = SharedSettings.Build(
                accountEmail: "smoke-test@example.com",
                deviceName: "smoke-test-device",
                deviceUuid: "00000000-0000-4000-8000-0000000c0de5",
                username: "smoke-test-user",
                password: "smoke-test-password",
                keys: "smoke-test-keys",
                altId: "smoke-test-alt-id",
                deviceCardId: "smoke-test-card-id",
                runAsLaunchAgent: false);

            // Valid payload first, then wrap with the installed app's DPAPI
            // keys — an app-written file in the shape it writes.
            SharedSettingsManager.Validate(SharedSettings.Decode(payload.Encode()));

            // Stage values so the in-app writer carries the same identity.
            GlobalSettings.SetAccountEmail(payload.AccountEmail);
            // ExportAsync writes from GlobalSettings, not from payload, so every field has to be
            // copied across first or the file would hold stale values.
            GlobalSettings.SetDeviceName(payload.DeviceName);
            GlobalSettings.SetDeviceUUID(payload.DeviceUuid);
            GlobalSettings.SetUsername(payload.Username);
            GlobalSettings.SetPassword(payload.Password);
            GlobalSettings.SetKeys(payload.Keys);
            GlobalSettings.SetAltAccountId(payload.AltId);
            GlobalSettings.SetDeviceCardId(payload.DeviceCardId);
            // A null RunAsLaunchAgent becomes false here.
            GlobalSettings.SetEnableAutolaunch(payload.RunAsLaunchAgent.GetValueOrDefault());

            // Blocks on the async export, because this command-line path has no async caller to
            // await it.
            SharedSettingsManager.Shared.ExportAsync().GetAwaiter().GetResult();

            Out("Wrote valid (DPAPI-wrapped) shared.dat to " + SharedSettingsManager.Path);
            // Reading the length right after writing also confirms the file exists at the path
            // being watched.
            Out($"  size: {new FileInfo(SharedSettingsManager.Path).Length} bytes");
            Out("");
            Out("To exercise the watcher paths (launch the app first so the FSW is watching):");
            Out("  - tamper:     '--write-test-shared-settings tampered' plants a wrapped file with a bad SHA. Expect:");
            Out("       [INF] SharedSettingsFileWatcher: shared.dat Changed — classifying");
            Out("       [CRT] SharedSettingsFileWatcher: integrity failure (FailedIntegrityCheck) — reporting tamper");
            // Appending bytes does not make the file unreadable because those bytes are ignored;
            // the byte inside the file has to change.
            Out("  - unreadable: flip a byte INSIDE the file (DPAPI ignores appended bytes, so 'Add-Content' is not enough):");
            Out("                  $b=[IO.File]::ReadAllBytes($p); $b[100]=$b[100] -bxor 0xFF; [IO.File]::WriteAllBytes($p,$b)");
            Out("                Expect a [WRN] 'could not be unprotected — treating as missing' and NO tamper;");
            Out("                a registered profile rewrites the file.");
            Out("  - deleted:    'Remove-Item <path>'. Expect a tamper unless the logged-out marker ('lo') is present.");
            Out("  - read:       '--write-test-shared-settings read' runs the boot-time import headlessly (exit 0/2/3/4 =");
            Out("                Imported/Missing/Unreadable/Invalid).");
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception from build, validate or export ends the run with exit code 1, which is
            // kept apart from the 2, 3 and 4 read outcomes.
            Out($"FATAL: {ex}");
            return 1;
        }
    }

    /// <summary>Headless read-back: loads GlobalSettings from disk, runs
    /// the boot-time import, and reports the outcome + the resolved
    /// backup-bearing globals. Result codes are the contract:
    /// 0 Imported, 2 Missing, 3 Unreadable, 4 Invalid.</summary>
    private static int ReadBack()
    {
        // Globals are loaded from disk first, so the values printed after the import show what it
        // resolved on top of stored state.
        GlobalSettings.Load();
        Out("path:   " + SharedSettingsManager.Path);
        Out($"exists: {SharedSettingsManager.Exists}");
        var outcome = SharedSettingsManager.Shared.ImportAsync().GetAwaiter().GetResult();
        Out($"import: {outcome}");
        Out($"  deviceUUID={GlobalSettings.GetDeviceUUID() ?? "<null>"} email={GlobalSettings.GetAccountEmail() ?? "<null>"} " +
            $"deviceName={GlobalSettings.GetDeviceName() ?? "<null>"} altId={GlobalSettings.GetAltAccountId() ?? "<null>"} " +
            $"autolaunch={GlobalSettings.GetEnableAutolaunch()}");
        // Reports whether the registration-pending marker file exists after the import, alongside
        // the import outcome.
        Out($"  rp marker: {File.Exists(Brand.BrandSettings.RegistrationPendingMarkerPath)}");
        // Every outcome that is not listed, not only Invalid, maps to 4, so a new enum member
        // shows up as 4 until it gets its own code.
        return outcome switch
        {
            SharedSettingsImportOutcome.Imported   => 0,
            SharedSettingsImportOutcome.Missing    => 2,
            SharedSettingsImportOutcome.Unreadable => 3,
            _                                      => 4,
        };
    }

    /// <summary>Builds a structurally valid payload, edits a value in its
    /// serialized JSON so the SHA no longer matches, checks that validation
    /// refuses it, and writes it DPAPI-wrapped with the app's own keys.</summary>
    private static int WriteTampered()
    {
        // A new Guid each call, so repeated tamper runs do not reuse a device identity.
        var payload = SharedSettings.Build(
            accountEmail: "smoke-test@example.com",
            deviceName: "smoke-test-device",
            deviceUuid: Guid.NewGuid().ToString(),
            username: "smoke-test-user",
            password: "smoke-test-password",
            keys: "smoke-test-keys",
            altId: "smoke-test-alt-id",
            deviceCardId: "smoke-test-card-id",
            runAsLaunchAgent: false);

        // Produce the real payload JSON, edit a string value, so the
        // SHA no longer matches what was committed.
        var json = Encoding.UTF8.GetString(Convert.FromBase64String(payload.Encode()));
        // Editing the JSON after encoding keeps the committed SHA, so the file stays well-formed
        // but no longer matches its hash.
        json = json.Replace("smoke-test-device", "smoke-test-device-EDITED");
        // Re-encoded to base64 so Decode sees the same shape as a genuine payload.
        var tampered64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));

        // Decode accepts the structurally-valid file; the tamper is caught at validation.
        try
        {
            // Only a FailedIntegrityCheck counts as expected; any other SharedSettingsException
            // kind escapes to the outer catch and gives exit code 1.
            SharedSettingsManager.Validate(SharedSettings.Decode(tampered64));
            Out("FATAL: tampered payload unexpectedly validated");
            return 1;
        }
        catch (SharedSettingsException ex) when (ex.Kind == SharedSettingsErrorKind.FailedIntegrityCheck)
        {
            // Expected — the file-level signal the import path reports.
        }

        // The folder may not exist yet on a fresh machine; WriteAllBytes would throw without it.
        Directory.CreateDirectory(Path.GetDirectoryName(SharedSettingsManager.Path)!);
        // Production-realistic plant: raw DPAPI with the app's own keys.
        File.WriteAllBytes(SharedSettingsManager.Path,
            SharedSettingsManager.ProtectPayload(tampered64));
        Out("Wrote TAMPERED (bad SHA) shared.dat to " + SharedSettingsManager.Path);
        Out("A running app's watcher should report sharedSettingsFileTamper (FailedIntegrityCheck) within ~1s,");
        Out("then a registered profile rewrites the file.");
        return 0;
    }

    private static void Out(string s)
    {
        Console.WriteLine(s);
        try { File.AppendAllText(OutputFilePath, s + Environment.NewLine); }
        catch { }
    }
}
