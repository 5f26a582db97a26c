using Torderio.App.Authentication;
using Torderio.App.E2EE;
using Torderio.App.Settings;
using Torderio.Tests.Backend;

namespace Torderio.Tests.E2EE;

[Collection("global")]
public class KeyRefreshTests
{
    [Fact]
    public void A_key_store_that_could_not_be_read_for_a_moment_is_not_saved_over()
    {
        E2EEKeyStore.Shared.Reset();
        E2EEKeyStore.Shared.Update(st => st.AccountId = "account");
        E2EEKeyStore.Shared.DropCachedState();
        using (new FileStream(E2EEKeyStore.FilePath, FileMode.Open, FileAccess.Read, FileShare.None))   // another session holds it
        {
            Assert.Null(E2EEKeyStore.Shared.State.AccountId);
            Assert.Throws<IOException>(() => E2EEKeyStore.Shared.Update(st => st.Revoked = false));
        }
        E2EEKeyStore.Shared.Update(st => st.Revoked = false);
        Assert.Equal("account", E2EEKeyStore.Shared.State.AccountId);
        E2EEKeyStore.Shared.Reset();
    }

    [Fact]
    public async Task Refresh_follows_a_second_device_its_revocation_and_then_this_devices()
    {
        await using var standIn = await StandIn.StartAsync();
        string deviceUuid = await standIn.RegisterAsync("family@example.com");
        var owner = standIn.Accounts.Find("family@example.com")!;
        string otherDevice = Convert.ToBase64String(Sodium.PublicKeyAuth.GenerateKeyPair().PublicKey);

        lock (standIn.Accounts.Gate) owner.E2ee!.Admit(otherDevice);
        await E2EEManager.Shared.RefreshKeysAsync();
        Assert.Equal(E2EEManager.RefreshOutcome.Refreshed, E2EEManager.Shared.LastRefresh);
        Assert.Equal(2, E2EEManager.Shared.ActiveDeviceCount);

        lock (standIn.Accounts.Gate) owner.E2ee!.Revoke(otherDevice);
        await E2EEManager.Shared.RefreshKeysAsync();
        Assert.Equal(1, E2EEManager.Shared.ActiveDeviceCount);
        Assert.Equal(2, E2EEManager.Shared.CurrentEpoch);

        standIn.Accounts.RemoveDevice("family@example.com", deviceUuid);
        await E2EEManager.Shared.RefreshKeysAsync();
        Assert.True(E2EEManager.Shared.IsRevoked);
        Assert.False(E2EEManager.Shared.IsEnabled);
    }

    [Fact]
    public async Task An_encryption_reset_holds_uploads_until_the_owner_readmits_this_device()
    {
        await using var standIn = await StandIn.StartAsync();
        string deviceUuid = await standIn.RegisterAsync("reset@example.com");

        standIn.Accounts.ResetEncryption("reset@example.com");
        await SessionManager.Shared.RefreshAccountSettingsAsync();
        Assert.True(E2EEManager.Shared.UploadsHeld);

        await E2EEManager.Shared.RefreshKeysAsync(); // posts the re-admission request
        Assert.Equal(E2EEManager.RefreshOutcome.ResetPending, E2EEManager.Shared.LastRefresh);
        Assert.True(E2EEManager.Shared.UploadsHeld);

        standIn.Accounts.Approve("reset@example.com", deviceUuid);
        await E2EEManager.Shared.RefreshKeysAsync();
        Assert.False(E2EEManager.Shared.UploadsHeld);
        Assert.True(E2EEManager.Shared.ResetNoticeVisible);
        Assert.True(E2EEManager.Shared.IsEnabled);
    }
}
