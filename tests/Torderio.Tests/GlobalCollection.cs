using Xunit;

namespace Torderio.Tests;

/// <summary>
/// Tests that share process-wide state (GlobalSettings, db.sqlite, the counters) run one at a time,
/// with the dev-stage folders moved to a fresh temp directory.
/// </summary>
[CollectionDefinition("global")]
public sealed class GlobalCollection : ICollectionFixture<DevStageFolders> { }

public sealed class DevStageFolders
{
    public DevStageFolders()
    {
        var root = Directory.CreateTempSubdirectory("torderio-tests-").FullName;
        Environment.SetEnvironmentVariable("NC_DEV_STAGE", "1");
        Environment.SetEnvironmentVariable("NC_PROGRAMDATA_DIR", Path.Combine(root, "programdata"));
        Environment.SetEnvironmentVariable("NC_LOCALAPPDATA_DIR", Path.Combine(root, "localappdata"));
        Environment.SetEnvironmentVariable("NC_DEV_PROFILE_DIR", Path.Combine(root, "profile"));
    }
}
