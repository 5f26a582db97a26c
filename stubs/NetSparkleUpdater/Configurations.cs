// Stand-in for the NetSparkleUpdater package (see SparkleUpdater.cs): the updater's own state — the
// running version it compares releases with. (The app records its last check time itself.)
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
}

/// <summary>The configuration the app creates; it keeps nothing in <c>savePath</c>, as nothing reads it back.</summary>
public sealed class JSONConfiguration : Configuration
{
    public JSONConfiguration(IAssemblyAccessor assembly, string savePath) : base(assembly)
    {
    }
}
