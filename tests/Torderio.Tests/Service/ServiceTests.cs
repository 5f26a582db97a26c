extern alias service;

using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Torderio.App.Brand;
using Torderio.App.KeepAlive;
using Torderio.App.Updater;
using ProcessLauncher = service::Torderio.Service.ProcessLauncher;
using ServiceBrand = service::Torderio.Service.Brand.ServiceBrand;
using UpdateApplier = service::Torderio.Service.Update.UpdateApplier;

namespace Torderio.Tests.Service;

/// <summary>The service and the app share the tests' ProgramData (see TestEnvironment).</summary>
[Collection("global")]
public sealed class ServiceTests
{
    public ServiceTests()
    {
        // Each test starts without a request, result or staged file.
        var update = Path.Combine(BrandSettings.ProgramDataDirectory, "update");
        if (Directory.Exists(update)) Directory.Delete(update, recursive: true);
    }

    [Fact]
    public void Marker_files_and_service_name_are_the_apps()
    {
        static string App(string property) => (string)typeof(ServiceLauncher)
            .GetProperty(property, BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;

        Assert.Equal(App("DeviceUuidMarkerPath"), ServiceBrand.DeviceUuidFile);
        Assert.Equal(App("AutoLaunchDisabledMarkerPath"), ServiceBrand.AutoLaunchDisabledFile);
        Assert.Equal(App("UpgradeMarkerPath"), ServiceBrand.UpgradeMarkerFile);
        Assert.Equal(App("UninstallMarkerPath"), ServiceBrand.UninstallMarkerFile);
        Assert.Equal(App("TamperMarkerPath"), ServiceBrand.TamperMarkerFile);
        Assert.Equal(App("UpdateExitMarkerPath"), ServiceBrand.UpdateExitMarkerFile);
        Assert.Equal(App("SessionEndingMarkerPath"), ServiceBrand.SessionEndingMarkerFile((uint)Process.GetCurrentProcess().SessionId));
        Assert.Equal(BrandSettings.ServiceName, ServiceBrand.ServiceName);
    }

    [Theory]
    [InlineData("defaultuser0", true)]
    [InlineData("WsiAccount", true)]
    [InlineData("alice", false)]
    [InlineData(null, false)]
    public void System_managed_accounts_are_recognised(string? user, bool expected)
        => Assert.Equal(expected, ProcessLauncher.IsSystemManagedAccount(user));

    [Fact]
    public async Task Staged_request_is_taken_by_the_service_and_answered()
    {
        UpdateHandoff.Stage(Installer("Torderio-2.0.0.msi"), "2.0.0", "ed25519-signature");
        Assert.True(UpdateHandoff.IsRequestPending("2.0.0"));

        var applier = new UpdateApplier();
        applier.Start();
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (UpdateHandoff.ReadResult() is null && DateTime.UtcNow < deadline)
            await Task.Delay(100);
        applier.Stop();

        // Size and hash pass; the Authenticode check (WinVerifyTrust, Windows only) is the first refusal here.
        var result = UpdateHandoff.ReadResult();
        Assert.NotNull(result);
        Assert.Equal("2.0.0", result.Version);
        Assert.False(result.Ok);
        Assert.StartsWith("installer signature not trusted", result.Message);
        Assert.False(UpdateHandoff.IsRequestPending("2.0.0"));
        Assert.False(File.Exists(Path.Combine(UpdateHandoff.StagingDirectory, "2.0.0", "Torderio-2.0.0.msi")));
    }

    [Fact]
    public async Task An_install_the_msi_ended_the_service_in_is_answered_by_the_next_service_start()
    {
        string installing = Path.Combine(Path.GetDirectoryName(UpdateHandoff.StagingDirectory)!, "installing.json");
        Directory.CreateDirectory(Path.GetDirectoryName(installing)!);
        File.WriteAllText(installing, JsonSerializer.Serialize(new UpdateHandoff.UpdateRequest("1.0.0", "Torderio-1.0.0.msi", 1, "00", "", "app")));

        var applier = new UpdateApplier();
        applier.Start();
        for (var deadline = DateTime.UtcNow.AddSeconds(20); UpdateHandoff.ReadResult() is null && DateTime.UtcNow < deadline;)
            await Task.Delay(100);
        applier.Stop();

        Assert.True(UpdateHandoff.ReadResult() is { Version: "1.0.0", Ok: true }); // the service now runs v1.0.0
        Assert.False(File.Exists(installing));
    }

    [Theory]
    [InlineData("size", "bytes, the request says")]
    [InlineData("hash", "does not match the request's")]
    public void Staged_file_changed_after_the_request_is_refused(string change, string reason)
    {
        UpdateHandoff.Stage(Installer($"Torderio-{change}.msi"), "3.0.0", "ed25519-signature");
        var staged = Path.Combine(UpdateHandoff.StagingDirectory, "3.0.0", $"Torderio-{change}.msi");
        var bytes = File.ReadAllBytes(staged);
        bytes[0] ^= 0xFF;
        File.WriteAllBytes(staged, change == "size" ? [.. bytes, 0] : bytes);

        var request = UpdateApplier.ReadRequest();
        Assert.NotNull(request);
        Assert.Null(UpdateApplier.TakeStagedFile(request, out var refusal));
        Assert.Contains(reason, refusal);
    }

    private static string Installer(string name)
    {
        Directory.CreateDirectory(TestEnvironment.Root);
        var path = Path.Combine(TestEnvironment.Root, name);
        File.WriteAllBytes(path, [.. Enumerable.Range(0, 4096).Select(i => (byte)i)]);
        return path;
    }
}
