using System.Text;
using Torderio.App.Settings;

namespace Torderio.Tests.Infrastructure;

[Collection("global")]
public class SharedSettingsTests
{
    [Fact]
    public async Task Shared_identity_file_exports_and_imports_and_refuses_a_tampered_or_foreign_file()
    {
        GlobalSettings.Load();
        foreach (var set in new Action<string>[] { GlobalSettings.SetAccountEmail, GlobalSettings.SetDeviceName,
                     GlobalSettings.SetDeviceUUID, GlobalSettings.SetUsername, GlobalSettings.SetPassword,
                     GlobalSettings.SetKeys, GlobalSettings.SetAltAccountId, GlobalSettings.SetDeviceCardId })
            set("value-" + Guid.NewGuid().ToString("N")[..6]);
        string uuid = GlobalSettings.GetDeviceUUID()!;

        await SharedSettingsManager.Shared.ExportAsync();
        GlobalSettings.SetDeviceUUID("someone-else");
        Assert.Equal(SharedSettingsImportOutcome.Imported, await SharedSettingsManager.Shared.ImportAsync());
        Assert.Equal(uuid, GlobalSettings.GetDeviceUUID());

        // Valid wrapping, edited payload: the hash no longer matches.
        var payload = SharedSettings.Build("a@example.com", "pc", uuid, "u", "p", "k", "alt", "card", false).Encode();
        var edited = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            Encoding.UTF8.GetString(Convert.FromBase64String(payload)).Replace("\"pc\"", "\"other\"")));
        File.WriteAllBytes(SharedSettingsManager.Path, SharedSettingsManager.ProtectPayload(edited));
        Assert.Equal(SharedSettingsImportOutcome.Invalid, await SharedSettingsManager.Shared.ImportAsync());

        File.WriteAllBytes(SharedSettingsManager.Path, Encoding.UTF8.GetBytes("not wrapped by this machine"));
        Assert.Equal(SharedSettingsImportOutcome.Unreadable, await SharedSettingsManager.Shared.ImportAsync());

        File.Delete(SharedSettingsManager.Path);
        Assert.Equal(SharedSettingsImportOutcome.Missing, await SharedSettingsManager.Shared.ImportAsync());

        GlobalSettings.SetKeys(null);
        var missing = await Assert.ThrowsAsync<SharedSettingsException>(SharedSettingsManager.Shared.ExportAsync);
        Assert.Equal(SharedSettingsErrorKind.MissingRequiredFieldsForExport, missing.Kind);
    }
}
