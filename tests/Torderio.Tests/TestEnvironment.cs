using System.Runtime.CompilerServices;

namespace Torderio.Tests;

/// <summary>
/// Points the app's folders at a fresh temporary tree (the Debug build is dev stage) before any test touches them,
/// the way a developer's run does.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), $"torderio-tests-{Guid.NewGuid():N}");

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("NC_PROGRAMDATA_DIR", Path.Combine(Root, "ProgramData"));
        Environment.SetEnvironmentVariable("NC_LOCALAPPDATA_DIR", Path.Combine(Root, "LocalAppData"));
    }
}

/// <summary>Tests that share the app's process-wide state (settings, files, clocks) run one at a time.</summary>
[CollectionDefinition("global", DisableParallelization = true)]
public sealed class GlobalCollection;
