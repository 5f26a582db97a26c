extern alias service;
using System.Security.Cryptography;
using NetSparkleUpdater.SignatureVerifiers;
using Torderio.App.Brand;
using Torderio.App.Updater;
using Torderio.App.Utils;
using Torderio.Tests.Backend;
using UpdateApplier = service::Torderio.Service.Update.UpdateApplier;

namespace Torderio.Tests.Updater;

/// <summary>The app's update check against the stand-in's feed (dev-stage override NC_APPCAST_URL).</summary>
[Collection("global")]
public class AppUpdaterTests
{
    /// <summary>
    /// Points NC_APPCAST_URL at the StandIn feed and deletes the staging directory's parent, so a
    /// file staged by an earlier test is never seen. The caller disposes the server.
    /// </summary>
    private static async Task<StandIn> FeedAsync()
    {
        var standIn = await StandIn.StartAsync();
        Environment.SetEnvironmentVariable("NC_APPCAST_URL", standIn.Server.BaseUrl + "/updates/appcast.xml");
        var updateDirectory = Path.GetDirectoryName(UpdateHandoff.StagingDirectory)!;
        if (Directory.Exists(updateDirectory)) Directory.Delete(updateDirectory, recursive: true);
        return standIn;
    }

    [Fact]
    public async Task Nothing_newer_is_up_to_date_and_the_check_time_is_recorded()
    {
        await using var standIn = await FeedAsync();
        // Publishing the running version leaves nothing newer to fetch.
        standIn.Server.Updates.Publish(BrandSettings.VersionDisplay);
        long before = Timestamper.GetTimestamp();

        Assert.Equal(UpdateCheckOutcome.UpToDate, await AppUpdater.Shared.CheckAsync(userRequested: false));
        Assert.InRange(UpdateHandoff.ReadLastCheckMs(), before, Timestamper.GetTimestamp());
    }

    [Fact]
    public async Task Newer_release_with_a_bad_signature_is_refused_and_nothing_staged()
    {
        await using var standIn = await FeedAsync();
        // Published without a signing key, so signature verification has to fail.
        standIn.Server.Updates.Publish("99.0.0");

        Assert.Equal(UpdateCheckOutcome.DownloadFailed, await AppUpdater.Shared.CheckAsync(userRequested: true));
        Assert.Contains("signature", AppUpdater.Shared.LastStatus!.Message);
        Assert.Null(UpdateHandoff.ReadPendingRequest());
        Assert.False(Directory.Exists(UpdateHandoff.StagingDirectory));
        Assert.Empty(Directory.GetFiles(UpdateHandoff.DownloadDirectory));
    }

    [Fact]
    public async Task Newer_release_with_a_good_signature_is_staged_for_the_service()
    {
        await using var standIn = await FeedAsync();
        using var key = Sodium.PublicKeyAuth.GenerateKeyPair();
        // Until the finally block clears it, updates are checked against this test key.
        Ed25519Checker.PublicKeyForTesting = Convert.ToBase64String(key.PublicKey);
        try
        {
            var release = standIn.Server.Updates.Publish("99.0.1", key.PrivateKey);

            Assert.Equal(UpdateCheckOutcome.Staged, await AppUpdater.Shared.CheckAsync(userRequested: false));
            var request = UpdateHandoff.ReadPendingRequest()!;
            Assert.Equal(("99.0.1", release.FileName, release.Bytes.Length, Convert.ToHexStringLower(SHA256.HashData(release.Bytes))),
                (request.Version, request.FileName, (int)request.Size, request.Sha256));
            Assert.Empty(Directory.GetFiles(UpdateHandoff.DownloadDirectory));
            // Taking the file through the service's own applier shows the handoff is readable from
            // the service side. The taken file is then deleted.
            var taken = UpdateApplier.TakeStagedFile(UpdateApplier.ReadRequest()!, out var refusal);
            Assert.True(taken is not null, refusal);
            File.Delete(taken);

            // The service has not taken it yet: the next check does not download it again.
            Assert.Equal(UpdateCheckOutcome.AlreadyStaged, await AppUpdater.Shared.CheckAsync(userRequested: false));
        }
        finally
        {
            Ed25519Checker.PublicKeyForTesting = null;
        }
    }
}
