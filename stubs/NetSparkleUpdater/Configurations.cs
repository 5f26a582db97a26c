// Stand-in for the NetSparkleUpdater package (see SparkleUpdater.cs): the updater's own state — the
// running version it compares releases with, and when it last read the appcast.
using System.Text.Json;
using System.Text.Json.Nodes;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater.Configurations;

public abstract class Configuration
{
    protected Configuration(IAssemblyAccessor assembly)
    {
        InstalledVersion = assembly.AssemblyVersion
            ?? throw new ArgumentException("the running program reports no version", nameof(assembly));
    }

    /// <summary>The running version; only releases newer than it are offered.</summary>
    public string InstalledVersion { get; }

    /// <summary>When the appcast was last read (UTC); <see cref="DateTime.MinValue"/> before the first time.</summary>
    public DateTime LastCheckTime { get; set; }

    public abstract void Save();
}

/// <summary>Keeps the state in a JSON file at the path given.</summary>
public sealed class JSONConfiguration : Configuration
{
    private readonly string _savePath;

    public JSONConfiguration(IAssemblyAccessor assembly, string savePath) : base(assembly)
    {
        _savePath = savePath;
        try
        {
            if (File.Exists(savePath)
                && JsonNode.Parse(File.ReadAllText(savePath))?["lastCheckTime"]?.GetValue<DateTime>() is { } last)
            {
                LastCheckTime = last;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or FormatException or InvalidOperationException)
        {
            // An unreadable file starts over: it holds nothing but the last check time.
        }
    }

    public override void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_savePath))!);
        File.WriteAllText(_savePath, new JsonObject
        {
            ["installedVersion"] = InstalledVersion,
            ["lastCheckTime"] = LastCheckTime,
        }.ToJsonString());
    }
}
