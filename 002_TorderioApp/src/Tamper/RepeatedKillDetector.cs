/*
 * Counts how often the app starts within two minutes of its previous start, and reports one tamper
 * event once the run of quick restarts grows past ten. Each start loads a small JSON state file
 * from the local app-data directory, updates the restart count and last-start time, and saves it
 * again. The state is written through a temporary file and a rename. A missing or unreadable file
 * counts as a fresh start.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Torderio.App.Brand;
using Torderio.App.Logging;

namespace Torderio.App.Tamper
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class RepeatedKillDetector
    {
        private static readonly TimeSpan DetectionWindow = TimeSpan.FromMinutes(2);
        private const int ThresholdBoots = 10;
        private const string StateFileName = "kc";

        public static async Task OnBootAsync()
        {
            var statePath = ResolveStatePath();
            if (statePath == null) return;

            var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var state = LoadState(statePath);
            bool tamperDetected = false;

            // Each start is compared only with the one before it, so the window slides. With
            // starts at 0s, 90s and 180s, each gap is under two minutes and the count reaches 3. A
            // last start dated after now also passes this check.
            if (state.LastBootUnixMs > 0 && state.LastBootUnixMs > nowMs - (long)DetectionWindow.TotalMilliseconds)
            {
                state.BootCount++;
                state.FirstBootUnixMs ??= state.LastBootUnixMs;

                // The count must exceed ten, so the report fires on the eleventh start of an
                // unbroken chain.
                if (state.BootCount > ThresholdBoots)
                    tamperDetected = true;
            }
            else
            {
                state.BootCount = 1;
                state.FirstBootUnixMs = null;
            }

            state.LastBootUnixMs = nowMs;

            if (tamperDetected)
            {
                AppLogger.Critical(
                    $"RepeatedKillDetector: {state.BootCount} boots inside {DetectionWindow.TotalMinutes:F0}m " +
                    $"window — reporting tamper");
                // The count is reset and saved before reporting. If the report hangs or the
                // process dies, the next start begins a new chain instead of firing again.
                state.BootCount = 1;
                state.FirstBootUnixMs = null;
                SaveState(statePath, state);
                try
                {
                    await TampTamp.ReportTamperAsync(
                        new TamperType.RepeatedKillAttempts()).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    AppLogger.Error("RepeatedKillDetector: tamper report threw: " + ex.Message);
                }
            }
            else
            {
                SaveState(statePath, state);
                if (state.BootCount > 1)
                {
                    AppLogger.Debug(
                        $"RepeatedKillDetector: rapid restart #{state.BootCount} within window");
                }
            }
        }

        private static string? ResolveStatePath()
        {
            try
            {
                Directory.CreateDirectory(BrandSettings.LocalAppDataDirectory);
                return Path.Combine(BrandSettings.LocalAppDataDirectory, StateFileName);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"RepeatedKillDetector: cannot prepare state path: {ex.Message}");
                return null;
            }
        }

        private static State LoadState(string path)
        {
            // A missing file returns Empty, whose zero LastBootUnixMs sends the caller down the
            // fresh-chain branch.
            if (!File.Exists(path)) return State.Empty();
            try
            {
                return JsonSerializer.Deserialize<State>(File.ReadAllBytes(path)) ?? State.Empty();
            }
            catch (Exception ex)
            {
                AppLogger.Warning(
                    $"RepeatedKillDetector: state unreadable ({ex.Message}); treating as fresh");
                return State.Empty();
            }
        }

        private static void SaveState(string path, State state)
        {
            try
            {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(state);
                // Writing a temporary file and then moving it over the old one leaves either the
                // old or the new state on disk. A half-written file never replaces it.
                var tmp = path + ".tmp";
                File.WriteAllBytes(tmp, bytes);
                File.Move(tmp, path, overwrite: true);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"RepeatedKillDetector: state save failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Serialized with short JSON names. Empty() is the state before any recorded start.
        /// </summary>
        private sealed class State
        {
            [JsonPropertyName("lastBoot")]
            public long LastBootUnixMs { get; set; }

            [JsonPropertyName("bootCount")]
            public int BootCount { get; set; }

            [JsonPropertyName("firstBoot")]
            public long? FirstBootUnixMs { get; set; }

            public static State Empty() => new State { LastBootUnixMs = 0, BootCount = 0, FirstBootUnixMs = null };
        }
    }
}
