using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Torderio.App.Authentication;
using Torderio.App.Backend;
using Torderio.App.Backend.Wire;
using Torderio.App.Brand;
using Torderio.App.DataSync;
using Torderio.App.E2EE;
using Torderio.App.Settings;

namespace Torderio.Tests.Backend;

/// <summary>
/// Tests in one xUnit collection never run in parallel, which matters because they share
/// SessionManager.Shared and GlobalSettings.
/// </summary>
[Collection("global")]
public class RegistrationTests
{
    [Fact]
    public async Task Registration_refuses_an_unknown_email_then_enrolls_once_the_owner_approves()
    {
        await using var standIn = await StandIn.StartAsync();
        standIn.Accounts.Create("owner@example.com");

        await Assert.ThrowsAsync<AccountNotFoundException>(
            () => SessionManager.Shared.AddDeviceToAccountAsync("nobody@example.com", "Test PC"));

        // A known email only reaches AwaitingVerification and leaves a pending marker on disk
        // until the owner approves.
        await SessionManager.Shared.AddDeviceToAccountAsync("owner@example.com", "Test PC");
        Assert.Equal(AuthState.AwaitingVerification, SessionManager.Shared.State);
        Assert.True(File.Exists(BrandSettings.RegistrationPendingMarkerPath));

        string deviceUuid = GlobalSettings.GetDeviceUUID()!;
        standIn.Accounts.Approve("owner@example.com", deviceUuid);
        await StandIn.WaitUntil(() => SessionManager.Shared.State == AuthState.Session);

        Assert.True(E2EEManager.Shared.IsEnabled);
        Assert.Equal(1, E2EEManager.Shared.CurrentEpoch);
        Assert.Equal("owner@example.com", GlobalSettings.GetAccountEmail());
        // The password must never be written in plain text to the settings file.
        Assert.DoesNotContain(GlobalSettings.GetPassword()!, File.ReadAllText(GlobalSettings.FilePath));
        Assert.True(await CognitoSession.Shared.TrySignInFromStorageAsync());
        // The device UUID is also kept in a file under ProgramData, and it must match the
        // registered one.
        Assert.Equal(deviceUuid, File.ReadAllText(Path.Combine(BrandSettings.ProgramDataDirectory, "deviceUUID")).Trim());
        Assert.False(File.Exists(BrandSettings.RegistrationPendingMarkerPath));
    }

    [Fact]
    public async Task Account_refresh_lands_in_GlobalSettings_until_the_device_is_removed()
    {
        await using var standIn = await StandIn.StartAsync();
        string deviceUuid = await standIn.RegisterAsync("settings@example.com");
        long paidUntil = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeMilliseconds();
        // imagesPerMonth is sent as a double and must still read as 1234. Sensitivity 3 maps to a
        // 0.25 threshold, and premium is a paid-until time 30 days ahead, in ms.
        standIn.Accounts.ChangeSettings("settings@example.com", new JsonObject
        {
            ["imagesPerMonth"] = 1234.0, ["sensitivity"] = 3, ["takeSnapshots"] = false, ["debug"] = true, ["premium"] = paidUntil,
        });

        Assert.Equal(AccountRefreshOutcome.Applied, await SessionManager.Shared.RefreshAccountSettingsAsync());
        Assert.Equal(1234, GlobalSettings.GetImagesPerMonth());
        Assert.Equal(0.25f, GlobalSettings.GetConfidenceThreshold());
        Assert.False(GlobalSettings.GetMonitoringEnabled());
        Assert.True(GlobalSettings.GetDebug());
        Assert.True(GlobalSettings.HasActiveSubscription());
        Assert.Equal(standIn.Accounts.Find("settings@example.com")!.AltAccountId, GlobalSettings.GetAltAccountId());

        // Once the device is dropped from the account, refresh reports DeviceRemoved instead of
        // applying settings.
        standIn.Accounts.RemoveDevice("settings@example.com", deviceUuid);
        Assert.Equal(AccountRefreshOutcome.DeviceRemoved, await SessionManager.Shared.RefreshAccountSettingsAsync());
        Assert.True(GlobalSettings.GetDeviceRemovedFromAccount());
    }

    [Fact]
    public async Task The_owners_settings_call_over_HTTP_cannot_make_the_account_paid()
    {
        await using var standIn = await StandIn.StartAsync();
        await standIn.RegisterAsync("owner@example.com");
        using var http = new HttpClient();
        (await http.PostAsync(standIn.Server.BaseUrl + "/owner/settings", new StringContent(
            """{"email":"owner@example.com","account":0,"Account":{"accountSettings":{"premium":4102444800000}}}""",
            Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

        Assert.Equal(AccountRefreshOutcome.Applied, await SessionManager.Shared.RefreshAccountSettingsAsync());
        Assert.False(GlobalSettings.HasActiveSubscription());
        Assert.Equal(standIn.Accounts.Find("owner@example.com")!.AltAccountId, GlobalSettings.GetAltAccountId());
    }

    [Fact]
    public async Task Presigned_urls_accept_the_image_upload()
    {
        await using var standIn = await StandIn.StartAsync();
        await standIn.RegisterAsync("upload@example.com");
        var item = new ImagesItem { ItemIdentifier = "img-1", ImageRatio = 1.0, TakenAt = 1, ImageData = [0xFF, 0xD8], ThumbnailData = [0xFF], Duration = 100 };

        // One item must give exactly one URL, and a plain PUT of its bytes must be accepted.
        DecodablePresignedUrlResponse url = Assert.Single(await AwsCommunicator.Shared.GetPresignedUrlsAsync([item]));
        using var http = new HttpClient();
        (await http.PutAsync(url.Url, new ByteArrayContent(item.ImageData))).EnsureSuccessStatusCode();
        Assert.Equal("img-1", url.Id);
    }

    /// <summary>
    /// The fraction is cut off, not rounded: 1500.9 reads as 1500.
    /// </summary>
    [Theory]
    [InlineData("1500")]
    [InlineData("1500.9")]
    public void DoubleOrIntConverter_reads_an_int_or_truncates_a_double(string sent)
    {
        var settings = JsonSerializer.Deserialize<AccountSettingsFromServer>(
            $"{{\"imagesPerMonth\":{sent}}}", new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        Assert.Equal(1500, settings.ImagesPerMonth);
    }
}
