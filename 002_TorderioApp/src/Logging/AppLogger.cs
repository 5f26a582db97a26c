using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Torderio.App.Brand;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Torderio.App.Logging;

/// <summary>
/// Serilog-backed app logger:
///   AppLogger.Debug("...")
///
/// Rolls the file daily and on size, keeping 14 files. Each line carries
/// the caller's file name and line number (<c>[CallerFilePath]</c> is
/// absolute and noisy, so it is stripped to file-name.cs:line).
/// </summary>
public static class AppLogger
{
    private static readonly object Gate = new();
    private static Serilog.ILogger? _logger;
    private static InMemorySink? _ringBuffer;
    private static bool _initialized;

    public static void Initialize()
    {
        lock (Gate)
        {
            // Repeat calls are no-ops. Only the first call picks the directory and builds the
            // sinks.
            if (_initialized) return;

            _logDirectory = ResolveLogDirectory();
            var logFile = Path.Combine(_logDirectory, "app.log");
            // Holds the last 500 rendered lines for GetRecentEntries.
            _ringBuffer = new InMemorySink(500);

            _logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(
                    logFile,
                    rollingInterval: RollingInterval.Day,
                    rollOnFileSizeLimit: true,
                    fileSizeLimitBytes: 26_214_400,
                    retainedFileCountLimit: 14,
                    outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{LevelName}] {SourceLoc} {Message:lj}{NewLine}{Exception}",
                    shared: true)
                .WriteTo.Sink(_ringBuffer)
                .CreateLogger();

            // Set last, so Write keeps going to stderr until the logger exists.
            _initialized = true;
        }

        // Runs outside the lock and after _initialized is set, so its Info/Debug lines reach the
        // file sink.
        DropLegacyLogs();
    }

    /// <summary>
    /// Picks this process's log folder: <c>LogsRoot\&lt;profile&gt;</c> when
    /// it can be created and written to, otherwise the legacy
    /// LocalAppData folder.
    /// </summary>
    private static string ResolveLogDirectory()
    {
        try
        {
            var directory = Path.Combine(LogsRoot, ProfileName);
            Directory.CreateDirectory(directory);
            // The per-process name keeps concurrent starters of the same profile from probing or
            // deleting each other's file.
            var probe = Path.Combine(directory, $".probe-{Environment.ProcessId}");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return directory;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(
                $"[pre-init WARNING] shared log folder unavailable ({ex.Message}); logging to LocalAppData");
            // If the legacy folder cannot be created either, the exception escapes Initialize and
            // _initialized stays false.
            Directory.CreateDirectory(LegacyLogDirectory);
            return LegacyLogDirectory;
        }
    }

    /// <summary>
    /// Removes the legacy per-user log folder once logging runs from the
    /// shared folder.
    /// </summary>
    private static void DropLegacyLogs()
    {
        try
        {
            // Never deletes the folder this process is logging into.
            if (string.Equals(_logDirectory, LegacyLogDirectory, StringComparison.OrdinalIgnoreCase)) return;
            if (!Directory.Exists(LegacyLogDirectory)) return;
            Directory.Delete(LegacyLogDirectory, recursive: true);
            Info($"AppLogger: removed the old per-user log folder {LegacyLogDirectory}");
        }
        catch (Exception ex)
        {
            Debug($"AppLogger: could not remove the old per-user log folder: {ex.Message}");
        }
    }

    /// <summary>
    /// Shared root of all profile log folders —
    /// <c>ProgramData\Torderio\logs</c>.
    /// </summary>
    public static string LogsRoot => Path.Combine(
        BrandSettings.ProgramDataDirectory, "logs");

    /// <summary>
    /// Sanitised Windows profile name — the per-profile subfolder of
    /// <see cref="LogsRoot"/>. <see cref="Environment.UserName"/> minus
    /// path-hostile characters.
    /// </summary>
    public static string ProfileName
    {
        get
        {
            var name = Environment.UserName;
            // Names that are null, empty or only whitespace map to "unknown".
            if (string.IsNullOrWhiteSpace(name)) return "unknown";
            // Example: "a:b." becomes "a_b". Trailing dots are dropped because Windows strips them
            // from folder names; a name made only of dots ends up empty.
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim().TrimEnd('.');
        }
    }

    /// <summary>Legacy per-user location (LocalAppData\Torderio\logs).</summary>
    private static string LegacyLogDirectory => Path.Combine(
        BrandSettings.LocalAppDataDirectory, "logs");
    private static string? _logDirectory;

    /// <summary>This process's own log folder — <c>LogsRoot\&lt;profile&gt;</c>.</summary>
    public static string LogDirectory => _logDirectory
        ?? Path.Combine(LogsRoot, ProfileName);

    /// <summary>
    /// Every profile's log folder — the <see cref="LogsRoot"/>
    /// subdirectories. This process's own folder always appears, even if
    /// it isn't under <see cref="LogsRoot"/> or doesn't exist yet.
    /// </summary>
    public static IReadOnlyList<(string Profile, string Directory)> ProfileLogDirectories()
    {
        var dirs = new List<(string Profile, string Directory)>();
        try
        {
            if (Directory.Exists(LogsRoot))
            {
                foreach (var child in new DirectoryInfo(LogsRoot).GetDirectories())
                {
                    dirs.Add((child.Name, child.FullName));
                }
            }
        }
        catch (Exception ex)
        {
            // Before Initialize this goes to stderr rather than the file.
            AppLogger.Warning($"AppLogger.ProfileLogDirectories threw: {ex.Message}");
        }

        var own = LogDirectory;
        // Matched ignoring case, so this process's own folder is never listed twice.
        if (!dirs.Any(p => string.Equals(p.Directory, own, StringComparison.OrdinalIgnoreCase)))
        {
            dirs.Add((ProfileName, own));
        }
        return dirs;
    }

    /// <summary>
    /// This process's log-file paths, newest first by LastWriteTimeUtc,
    /// directly in the profile folder. Callers should open them with
    /// <see cref="OpenLogFileShared"/>.
    /// </summary>
    public static IReadOnlyList<string> LogFilesNewestFirst() => LogFilesNewestFirst(LogDirectory);

    /// <summary>
    /// Log-file paths of any profile folder, newest first.
    /// </summary>
    public static IReadOnlyList<string> LogFilesNewestFirst(string directory)
    {
        try
        {
            if (!Directory.Exists(directory)) return Array.Empty<string>();
            // The pattern matches app.log and the rolled files, whose names carry a suffix after
            // "app". Only the folder itself is searched, not subfolders.
            return new DirectoryInfo(directory)
                .GetFiles("app*.log")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Select(f => f.FullName)
                .ToList();
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"AppLogger.LogFilesNewestFirst threw: {ex.Message}");
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Open a log file with FileShare.ReadWrite | FileShare.Delete — the
    /// only way to read a file the Serilog file sink is still writing.
    /// </summary>
    public static StreamReader OpenLogFileShared(string path) =>
        new(new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete));

    /// <summary>Flush + close any open rolling file. Call from app shutdown.</summary>
    public static void Flush()
    {
        // Disposing the Serilog logger is what flushes and closes the file. _initialized stays
        // true afterwards.
        if (_logger is Serilog.Core.Logger l) l.Dispose();
    }

    // ---------- Write API ----------

    public static void Debug(string message,
        [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Write(LogEventLevel.Debug, "DEBUG", filePath, lineNumber, message);

    public static void Info(string message,
        [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Write(LogEventLevel.Information, "INFO", filePath, lineNumber, message);

    public static void Warning(string message,
        [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Write(LogEventLevel.Warning, "WARNING", filePath, lineNumber, message);

    public static void Error(string message,
        [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Write(LogEventLevel.Error, "ERROR", filePath, lineNumber, message);

    public static void Critical(string message,
        [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        => Write(LogEventLevel.Fatal, "CRITICAL", filePath, lineNumber, message);

    public static IReadOnlyList<string> GetRecentEntries() => _ringBuffer?.Snapshot() ?? Array.Empty<string>();

    /// <summary>Path of the most recent rolling log file, or null if not yet initialized.</summary>
    public static string? LogFilePath
    {
        get
        {
            // Returns null before Initialize, even if log files already exist on disk.
            if (!_initialized) return null;
            return LogFilesNewestFirst().FirstOrDefault();
        }
    }

    // ---------- Internals ----------

    private static void Write(LogEventLevel level, string levelName, string filePath, int lineNumber, string message)
    {
        if (!_initialized)
        {
            // Before Initialize() there is no file sink; messages go to stderr.
            Console.Error.WriteLine($"[pre-init {levelName}] {message}");
            return;
        }

        // Keeps only the file name, so a full path like C:\src\App.cs:34 becomes App.cs:34. Lines
        // without caller info show "?".
        var fileNameOnly = string.IsNullOrEmpty(filePath) ? "?" : Path.GetFileName(filePath);
        var sourceLoc = $"{fileNameOnly}:{lineNumber}";

        // Bind LevelName + SourceLoc as Serilog properties so file + ring
        // sinks both render the line:
        //   [2026-04-22 00:11:43.642] [DEBUG] App.cs:34 got here
        _logger!.ForContext("LevelName", levelName)
               .ForContext("SourceLoc", sourceLoc)
               .Write(level, message);
    }

    /// <summary>
    /// In-memory ring buffer sink holding the last 500 rendered lines, so
    /// recent entries can be shown without re-reading the file.
    /// </summary>
    private sealed class InMemorySink : ILogEventSink
    {
        private readonly int _capacity;
        private readonly ConcurrentQueue<string> _entries = new();

        public InMemorySink(int capacity) => _capacity = capacity;

        public void Emit(LogEvent logEvent)
        {
            // Events without the bound LevelName property, i.e. not written through Write, fall
            // back to a name mapped from the Serilog level.
            var level = ReadProperty(logEvent, "LevelName") ?? logEvent.Level switch
            {
                LogEventLevel.Debug       => "DEBUG",
                LogEventLevel.Information => "INFO",
                LogEventLevel.Warning     => "WARNING",
                LogEventLevel.Error       => "ERROR",
                LogEventLevel.Fatal       => "CRITICAL",
                _                         => logEvent.Level.ToString().ToUpperInvariant(),
            };
            var sourceLoc = ReadProperty(logEvent, "SourceLoc") ?? "?:0";
            var line = $"[{logEvent.Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {sourceLoc} {logEvent.RenderMessage()}";

            _entries.Enqueue(line);
            // Count and dequeue are not atomic across threads. Concurrent emits may briefly exceed
            // capacity, but each emit trims back to it.
            while (_entries.Count > _capacity && _entries.TryDequeue(out _)) { }
        }

        private static string? ReadProperty(LogEvent ev, string name)
        {
            if (!ev.Properties.TryGetValue(name, out var v)) return null;
            // Non-string values are rendered through ToString, which quotes strings, so the
            // surrounding quotes are stripped.
            return v is ScalarValue { Value: string s } ? s : v.ToString().Trim('"');
        }
        public IReadOnlyList<string> Snapshot() => _entries.ToArray();
    }
}
