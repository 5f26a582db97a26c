using System.IO;
using Torderio.Service.Brand;

namespace Torderio.Service;

/// <summary>
/// The service's log: one file a day, <c>%ProgramData%\Torderio\monitor-yyyyMMdd.log</c> (the app's
/// support report collects <c>monitor*.log</c>). Lines look like the app's log lines. Thread-safe; never throws.
/// </summary>
public static class ServiceLogger
{
    private static readonly object Gate = new();
    private static StreamWriter? _writer;
    private static string? _path;

    public static void Info(string message) => Write("INFO", message);

    public static void Warning(string message) => Write("WARNING", message);

    public static void Error(string message) => Write("ERROR", message);

    public static void Debug(string message) => Write("DEBUG", message);

    public static void Flush()
    {
        lock (Gate)
        {
            try { _writer?.Flush(); }
            catch { /* logging never throws */ }
        }
    }

    private static void Write(string level, string message)
    {
        lock (Gate)
        {
            try
            {
                var now = DateTime.Now;
                var path = Path.Combine(ServiceBrand.ProgramDataDirectory, $"monitor-{now:yyyyMMdd}.log");
                if (_writer is null || path != _path)
                {
                    _writer?.Dispose();
                    _writer = null;
                    Directory.CreateDirectory(ServiceBrand.ProgramDataDirectory);
                    // Shared for reading, so the app can collect the log while the service writes it.
                    _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                    _path = path;
                }
                _writer.WriteLine($"[{now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}");
            }
            catch { /* logging never throws */ }
        }
    }
}
