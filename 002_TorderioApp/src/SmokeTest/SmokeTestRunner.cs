/*
 * Reads command-line arguments of the form flag, email, command and up to two optional values,
 * loads the local settings, and sends control to one test routine, whose integer result becomes
 * the exit code. The local routines use the shared CognitoSession and AwsCommunicator instances.
 * Other commands go to other smoke-test classes, which receive this class's Out and Fail methods
 * as their output and failure callbacks. Asynchronous routines are wrapped in RunAsync and waited
 * on with GetAwaiter().GetResult(). The full command chains sign-up, a device-add request,
 * approval polling and a settings fetch, and stops at the first non-zero result. Any exception
 * that reaches Run is printed as FATAL and gives exit code 1.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Torderio.App.Backend;
using Torderio.App.Backend.Wire;
using Torderio.App.Brand;
using Torderio.App.DataSync;
using Torderio.App.Logging;
using Torderio.App.Settings;
using Torderio.App.Utils;

namespace Torderio.App.SmokeTest;

/// <summary>
/// CLI entry point: <c>--smoke-test &lt;email&gt; [signup|resume|poll|settings|presign|full|e2ee|...]</c>.
/// Exercises the ported backend pipeline end-to-end without GUI — the Windows counterpart of Mac's test
/// hooks. Dev-time verification tool: when invoked from a console it attaches and routes its own output
/// there; stdout redirection also works (<c>2&gt;&amp;1</c>).
/// </summary>
[SupportedOSPlatform("windows10.0.17763.0")]
public static class SmokeTestRunner
{
    // Winexe is built for the GUI subsystem, so double-clicking the app doesn't spawn a console.
    // Smoke tests need to print somewhere, so we attach to the parent console (cmd.exe)
    // if one exists and otherwise allocate our own (writes still go through Console.Out
    // — redirect via file if launched from Explorer).
    [DllImport("kernel32.dll")] private static extern bool AttachConsole(int processId);
    [DllImport("kernel32.dll")] private static extern bool AllocConsole();
    /// <summary>
    /// -1 is the Win32 value that tells AttachConsole to use the console of the parent process.
    /// </summary>
    private const int ATTACH_PARENT_PROCESS = -1;

    /// <summary>
    /// Expects args[0] to be the flag itself, so the email is args[1]; an email is required even by
    /// commands that never use it.
    /// </summary>
    public static int Run(string[] args)
    {
        // Gets a console before the first output; if there is no parent console, it creates a new
        // one.
        if (!AttachConsole(ATTACH_PARENT_PROCESS))
            AllocConsole();

        // args[0] == "--smoke-test"
        var email = args.Length > 1 ? args[1] : null;
        // With no command given, it runs full; commandArg is the optional fourth argument used by
        // detect, website-rating, the device-logs commands and the vectors commands.
        var command = args.Length > 2 ? args[2] : "full";
        var commandArg = args.Length > 3 ? args[3] : null;

        // A missing or blank email prints the usage line and returns 1 before any settings are
        // loaded.
        if (string.IsNullOrWhiteSpace(email))
        {
            Out("usage: --smoke-test <email> [full|signup|resume|poll|settings|presign]");
            return 1;
        }

        try
        {
            // Loads the settings before any command runs, so the following lines and every routine
            // read the stored state.
            GlobalSettings.Load();
            Out($"Smoke test: email={email}, command={command}, stage endpoint={AmplifyConfiguration.Endpoint("account")}");
            Out("Local state file: " + GlobalSettings.FilePath);

            // A C# switch on a string compares ordinally and is case sensitive, so "Full" reaches
            // the default branch.
            switch (command)
            {
                case "signup":   return RunAsync(() => DoSignUpAsync(email)).GetAwaiter().GetResult();
                case "resume":   return RunAsync(() => DoResumeAsync()).GetAwaiter().GetResult();
                case "poll":     return RunAsync(() => DoPollAsync(email)).GetAwaiter().GetResult();
                case "settings": return RunAsync(() => DoSettingsAsync()).GetAwaiter().GetResult();
                case "presign":  return RunAsync(() => DoPresignAsync()).GetAwaiter().GetResult();
                case "full":     return RunAsync(() => DoFullAsync(email)).GetAwaiter().GetResult();
                // E2EE pipeline verification — see E2EESmokeTest.
                case "e2ee":         return E2EESmokeTest.Run(Out, Fail);
                case "e2ee-enroll":  return RunAsync(() => E2EESmokeTest.RunEnrollAsync(email, Out, Fail)).GetAwaiter().GetResult();
                case "e2ee-upload":  return RunAsync(() => E2EESmokeTest.RunUploadAsync(Out, Fail)).GetAwaiter().GetResult();
                case "e2ee-refresh": return RunAsync(() => E2EESmokeTest.RunRefreshAsync(Out, Fail)).GetAwaiter().GetResult();
                case "e2ee-tick":     return RunAsync(() => E2EESmokeTest.RunTickAsync(Out, Fail)).GetAwaiter().GetResult();
                case "e2ee-status":   return RunAsync(() => E2EESmokeTest.RunStatusAsync(Out, Fail)).GetAwaiter().GetResult();
                case "e2ee-register": return RunAsync(() => E2EESmokeTest.RunRegisterAsync(email, Out, Fail)).GetAwaiter().GetResult();
                case "e2ee-check":    return RunAsync(() => E2EESmokeTest.RunCheckAsync(Out, Fail)).GetAwaiter().GetResult();
                case "update-check": return RunAsync(() => UpdateSmokeTest.RunCheckAsync(Out, Fail)).GetAwaiter().GetResult();
                // Synchronous routines are called directly; only the ones that return a Task go
                // through RunAsync.
                case "update-status": return UpdateSmokeTest.RunStatus(Out, Fail);
                case "upload-policy": return UploadPolicySmokeTest.Run(Out, Fail);
                case "risk-score": return DetectionSmokeTest.RunRiskScore(Out, Fail);
                // Commands that need an argument return a usage message through Fail, and so exit
                // code 1, when commandArg is missing.
                case "detect": return commandArg is null
                    ? Fail("usage: --smoke-test <email> detect <image path>")
                    : DetectionSmokeTest.RunDetect(commandArg, Out, Fail);
                case "model-check": return DetectionSmokeTest.RunModelCheck(Out, Fail);
                case "website-rules": return WebsiteSmokeTest.RunRules(Out, Fail);
                case "website-rating": return commandArg is null
                    ? Fail("usage: --smoke-test <email> website-rating <url>")
                    : RunAsync(() => WebsiteSmokeTest.RunRatingAsync(commandArg, Out, Fail)).GetAwaiter().GetResult();
                case "device-logs-vectors-check": return commandArg is null
                    ? Fail("usage: --smoke-test <email> device-logs-vectors-check <nc1-device-logs-vectors.json>")
                    : DeviceLogsSmokeTest.CheckVectors(commandArg, Out, Fail);
                case "device-logs-report": return commandArg is null
                    ? Fail("usage: --smoke-test <email> device-logs-report <output path>")
                    : RunAsync(() => DeviceLogsSmokeTest.RunReportAsync(commandArg, Out, Fail)).GetAwaiter().GetResult();
                case "device-logs-tick": return RunAsync(() => DeviceLogsSmokeTest.RunTickAsync(Out, Fail)).GetAwaiter().GetResult();
                // With five or more arguments, args[3] is the ticket timestamp and args[4] is the
                // message. With four, the timestamp is null and args[3] is the message: "...
                // device-logs-send hello" becomes (null, "hello").
                case "device-logs-send": return commandArg is null
                    ? Fail("usage: --smoke-test <email> device-logs-send <message> | device-logs-send <ticketCreatedAt> <message>")
                    : RunAsync(() => DeviceLogsSmokeTest.RunSendAsync(args.Length > 4 ? commandArg : null, args.Length > 4 ? args[4] : commandArg, Out, Fail)).GetAwaiter().GetResult();
                case "e2ee-vectors-write": return commandArg is null
                    ? Fail("usage: --smoke-test <email> e2ee-vectors-write <path>")
                    : E2EESmokeTest.WriteVectors(commandArg, Out, Fail);
                case "e2ee-vectors-check": return commandArg is null
                    ? Fail("usage: --smoke-test <email> e2ee-vectors-check <path>")
                    : E2EESmokeTest.CheckVectors(commandArg, Out, Fail);
                // An unknown command prints its name through Fail and exits with 1.
                default: return Fail("Unknown command: " + command);
            }
        }
        catch (Exception ex)
        {
            // GetResult rethrows the original exception, not an AggregateException, so the FATAL
            // text shows the real failure.
            Out($"FATAL: {ex}");
            return 1;
        }
    }

    // If `op` returns a failure status inline (not via exception), the caller handles it.
    private static async Task<int> RunAsync(Func<Task<int>> op) => await op().ConfigureAwait(false);

    /// <summary>
    /// Each step returns its own non-zero result at once, so later steps never run after an earlier
    /// one fails.
    /// </summary>
    private static async Task<int> DoFullAsync(string email)
    {
        var signUpResult = await DoSignUpAsync(email).ConfigureAwait(false);
        if (signUpResult != 0) return signUpResult;

        Out("Requesting device add...");
        // The device name includes the machine name, so the request can be told apart on the
        // dashboard; the UUID is read from the local settings.
        var pending = await AwsCommunicator.Shared.AddDeviceToAccountAsync(
            email,
            deviceName: "torderio-windows smoke test (" + Environment.MachineName + ")",
            deviceUuid: GlobalSettings.GetDeviceUUID()).ConfigureAwait(false);
        if (!pending) return Fail("AddDeviceToAccount returned false");
        Out("Device add requested. Approve it on the dashboard within ~10 minutes.");

        // DoPollAsync checks the session itself and signs in from storage if needed.
        var pollResult = await DoPollAsync(email).ConfigureAwait(false);
        if (pollResult != 0) return pollResult;

        return await DoSettingsAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Always returns 0. A failed sign-up shows up as an exception, which Run catches.
    /// </summary>
    private static async Task<int> DoSignUpAsync(string email)
    {
        Out($"Signing up anonymous device account for {email}...");
        await CognitoSession.Shared.SignUpAnonymousDeviceAsync(email).ConfigureAwait(false);
        Out($"Signed up. username={CognitoSession.Shared.Username}, deviceUUID={CognitoSession.Shared.DeviceUuid}");
        var identityId = await CognitoSession.Shared.GetIdentityIdAsync().ConfigureAwait(false);
        Out($"Cognito Identity ID: {identityId}");
        return 0;
    }

    private static async Task<int> DoResumeAsync()
    {
        // Returns false when no stored credentials could be used, and the message points to
        // running signup first.
        var resumed = await CognitoSession.Shared.TrySignInFromStorageAsync().ConfigureAwait(false);
        if (!resumed) return Fail("No stored credentials. Run --smoke-test <email> signup first.");
        Out($"Resumed session for username={CognitoSession.Shared.Username}");
        var identityId = await CognitoSession.Shared.GetIdentityIdAsync().ConfigureAwait(false);
        Out($"Cognito Identity ID: {identityId}");
        return 0;
    }

    private static async Task<int> DoPollAsync(string email)
    {
        // The same guard appears in settings and presign: an existing session is reused; otherwise
        // stored credentials are tried, and failing that the routine fails.
        if (!CognitoSession.Shared.IsSignedIn)
        {
            var resumed = await CognitoSession.Shared.TrySignInFromStorageAsync().ConfigureAwait(false);
            if (!resumed) return Fail("Not signed in and no stored credentials.");
        }

        // Prefers the UUID in the local settings and falls back to the session's value only when
        // that is null.
        var deviceUuid = GlobalSettings.GetDeviceUUID() ?? CognitoSession.Shared.DeviceUuid;
        if (string.IsNullOrEmpty(deviceUuid)) return Fail("Missing deviceUUID");

        Out($"Polling /devices/request every 5s for deviceUUID={deviceUuid}, accountId={email}. Ctrl+C to abort.");
        // The deadline is checked before each request, and each pass waits 5 s after its request.
        // At most about 120 requests fit in the 10 minutes, fewer when requests take time.
        var deadline = DateTime.UtcNow.AddMinutes(10);
        while (DateTime.UtcNow < deadline)
        {
            var approval = await AwsCommunicator.Shared
                .WasNewDeviceApprovedAsync(email, deviceUuid).ConfigureAwait(false);
            // Only a Granted result ends the loop early; every other answer prints pending and
            // waits.
            if (approval.Granted)
            {
                Out("Device approved! (the E2EE grant, if any, arrives on the e2ee enrollment poll - see e2ee-enroll)");
                return 0;
            }
            Out("  pending...");
            await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        }
        // Reached only after the deadline passes without a grant.
        return Fail("Approval polling timed out after 10 min.");
    }

    private static async Task<int> DoSettingsAsync()
    {
        if (!CognitoSession.Shared.IsSignedIn)
        {
            var resumed = await CognitoSession.Shared.TrySignInFromStorageAsync().ConfigureAwait(false);
            if (!resumed) return Fail("Not signed in and no stored credentials.");
        }

        // Both identifiers come from the local settings, not from the session.
        var deviceUuid = GlobalSettings.GetDeviceUUID()!;
        var email = GlobalSettings.GetAccountEmail()!;

        Out("Fetching /accounts/withoutBilling...");
        var account = await AwsCommunicator.Shared.GetAccountSettingsAsync(deviceUuid, BrandSettings.Version).ConfigureAwait(false);
        Out($"  imagesPerMonth={account.ImagesPerMonth} takeSnapshots={account.TakeSnapshots} deleted={account.Deleted} " +
            $"blurImages={account.BlurImages} redactText={account.RedactText} sensitivity={account.Sensitivity} " +
            $"blockUninstall={account.BlockUninstall} accountId={account.Account.AccountId} " +
            $"altAccountId={account.Account.AltAccountId} premium={account.Account.AccountSettings.Premium}");

        Out("Fetching /e2e...");
        var e2ee = await AwsCommunicator.Shared.GetE2EESettingsAsync(deviceUuid, email).ConfigureAwait(false);
        // Prints only the token length, 0 when the token is null, so the token itself never
        // reaches the console or the log.
        Out($"  altAccountId={e2ee.AltAccountId} jwtLen={e2ee.Jwt?.Length ?? 0}");

        return 0;
    }

    private static async Task<int> DoPresignAsync()
    {
        if (!CognitoSession.Shared.IsSignedIn)
        {
            var resumed = await CognitoSession.Shared.TrySignInFromStorageAsync().ConfigureAwait(false);
            if (!resumed) return Fail("Not signed in and no stored credentials.");
        }

        // Fake upload request with a random item id and synthetic image data,
        // so the backend just returns URLs we can verify acceptance of.
        var fakeItem = new ImagesItem
        {
            ItemIdentifier = Guid.NewGuid().ToString(),
            ImageRatio = 1.0,
            TakenAt = Timestamper.GetTimestamp(),
            ImageData = new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 },     // minimal JPEG start/end markers
            ThumbnailData = new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 },
            Duration = 100
        };

        Out($"Requesting presigned URL for fake id={fakeItem.ItemIdentifier}...");
        var urls = await AwsCommunicator.Shared.GetPresignedUrlsAsync(new[] { fakeItem }).ConfigureAwait(false);
        // An empty list fails the test; otherwise each returned entry is printed.
        if (urls.Count == 0) return Fail("Empty presigned URL response.");
        foreach (var u in urls)
        {
            Out($"  id={u.Id} expiresAt={u.ExpiresAt}");
            // URLs are cut to 100 characters to keep the output readable.
            Out($"    url={Truncate(u.Url, 100)}");
            Out($"    thumb={Truncate(u.ThumbnailUrl, 100)}");
        }
        return 0;
    }

    /// <summary>
    /// Writes to the console and to the app log with a [smoke-test] prefix. No separate temp-file
    /// log is written here.
    /// </summary>
    private static void Out(string s)
    {
        Console.WriteLine(s);
        AppLogger.Info("[smoke-test] " + s);
    }
    /// <summary>
    /// Returns 1 so that callers can write return Fail(...) directly as their exit code.
    /// </summary>
    private static int Fail(string s) { Console.WriteLine("FAIL: " + s); AppLogger.Error("[smoke-test] FAIL: " + s); return 1; }
    /// <summary>
    /// A 150-character string becomes its first 100 characters plus "...", 103 characters in all; a
    /// string of 100 characters or fewer is returned unchanged.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "...";
}
