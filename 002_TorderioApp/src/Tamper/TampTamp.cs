namespace Torderio.App.Tamper
{
    using System;
    using System.Threading.Tasks;
    using Brand;
    using Backend;
    using DataSync;
    using Logging;
    using Settings;
    using Utils;

    /// <summary>
    /// Static entry point for tamper reports; never throws to the caller, every failure comes back
    /// as null.
    /// </summary>
    public static class TampTamp
    {
        /// <summary>
        /// Report a tamper by recording a "Tamper Detected" event plus a tamper record. Returns null when the event is a duplicate of one already sent.
        /// </summary>
        public static async Task<DataSync.TamperItem?> ReportTamperAsync(TamperType tamper)
        {
            try
            {
                AppLogger.Warning($"Tamper reported: {tamper.Title} [{tamper.Kind}]");
                var now = TrustedTime.Now;
                // The timeline decides per incident, so repeated detections of the same tamper
                // produce one event and one record.
                if (!TamperTimeline.ShouldSend(tamper, now))
                {
                    AppLogger.Debug("Suppressed duplicate tamper send: " + tamper.Title);
                    return null;
                }
                // The event is recorded before the tamper record; if the event throws, no tamper
                // record is written and null is returned.
                await EventManager.Shared.RecordAsync("Tamper Detected", tamper.Title, tamper.Message, "high-risk", false).ConfigureAwait(false);
                return await TamperManager.Shared.RecordAsync(tamper.Message).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                AppLogger.Error("TampTamp.ReportTamperAsync(" + tamper.Kind + ") threw: " + e.Message);
                return null;
            }
        }
    }
}
