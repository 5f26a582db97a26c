using System.Text.Json.Nodes;
using Torderio.App.E2EE;
using Torderio.App.Settings;
using Torderio.App.SmokeTest;
using Torderio.Tests.Backend;

namespace Torderio.Tests.E2EE;

/// <summary>The e2ee console commands, as SmokeTestRunner calls them.</summary>
[Collection("global")]
public class SmokeCommandTests
{
    private readonly List<string> _out = [];

    private void Out(string line) => _out.Add(line);

    private int Fail(string message)
    {
        _out.Add("FAIL: " + message);
        return 1;
    }

    [Fact]
    public void Self_test_passes_and_the_vectors_check_until_one_is_changed()
    {
        Assert.Equal(0, E2EESmokeTest.Run(Out, Fail));
        string path = Path.Combine(TestEnvironment.Root, "e2ee-vectors.json");
        Directory.CreateDirectory(TestEnvironment.Root);
        Assert.Equal(0, E2EESmokeTest.WriteVectors(path, Out, Fail));
        Assert.Equal(0, E2EESmokeTest.CheckVectors(path, Out, Fail));

        JsonNode vectors = JsonNode.Parse(File.ReadAllText(path))!;
        byte[] envelope = Convert.FromBase64String(vectors["envelope"]![0]!["envelope"]!.GetValue<string>());
        envelope[^1] ^= 1;
        vectors["envelope"]![0]!["envelope"] = Convert.ToBase64String(envelope);
        File.WriteAllText(path, vectors.ToJsonString());
        _out.Clear();
        Assert.Equal(1, E2EESmokeTest.CheckVectors(path, Out, Fail));
        Assert.Equal(["FAIL envelope: image record: rebuilds byte for byte", "FAIL envelope: image record: parses, verifies and opens"],
            _out.Where(line => line.StartsWith("FAIL ")));
    }

    [Fact]
    public async Task Enrollment_then_a_refresh_sees_the_second_device_the_owner_approves()
    {
        await using var standIn = await StandIn.StartAsync();
        standIn.Accounts.Create("smoke@example.com");
        Assert.Equal(0, await E2EESmokeTest.RunRegisterAsync("smoke@example.com", Out, Fail));
        standIn.Accounts.Approve("smoke@example.com", GlobalSettings.GetDeviceUUID()!);
        Assert.Equal(0, await E2EESmokeTest.RunEnrollAsync("smoke@example.com", Out, Fail));
        Assert.True(E2EEManager.Shared.IsEnabled);

        var account = standIn.Accounts.Find("smoke@example.com")!;
        lock (standIn.Accounts.Gate) account.E2ee!.Admit(Convert.ToBase64String(Sodium.PublicKeyAuth.GenerateKeyPair().PublicKey));
        Assert.Equal(0, await E2EESmokeTest.RunRefreshAsync(Out, Fail));
        Assert.Equal("refresh: Refreshed epoch=1 head seq=3 activeDevices=2 revoked=False resetPending=False", _out[^1]);
    }

    [Fact]
    public async Task Uploads_go_out_sealed_until_the_owner_starts_a_reset()
    {
        await using var standIn = await StandIn.StartAsync();
        await standIn.RegisterAsync("held@example.com");
        Assert.Equal(0, await E2EESmokeTest.RunUploadAsync(Out, Fail));

        standIn.Accounts.ResetEncryption("held@example.com");
        Assert.Equal(0, await E2EESmokeTest.RunCheckAsync(Out, Fail));
        Assert.StartsWith("resetPending=True resetRejected=False uploadsHeld=True", _out[^1]);
        Assert.Equal(1, await E2EESmokeTest.RunUploadAsync(Out, Fail));
        Assert.StartsWith("FAIL: Uploads are held", _out[^1]);
    }
}
