using Torderio.App.Backend;
using Torderio.App.Settings;
using Torderio.App.SmokeTest;
using Torderio.Tests.Backend;

namespace Torderio.Tests.SmokeTest;

[Collection("global")]
public class SmokeTestRunnerTests
{
    private static (int Code, string Output) Run(params string[] args)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { return (SmokeTestRunner.Run(["--smoke-test", .. args]), output.ToString()); }
        finally { Console.SetOut(console); }
    }

    [Fact]
    public void Offline_commands_run_and_mistakes_fail_with_their_message()
    {
        var (code, output) = Run("x@example.com", "upload-policy");
        Assert.Equal(0, code);
        Assert.Contains("upload-policy: all checks passed", output);

        Assert.Equal(1, Run().Code);
        Assert.Contains("FAIL: Unknown command: nosuch", Run("x@example.com", "nosuch").Output);
        Assert.Contains("usage: --smoke-test <email> detect <image path>", Run("x@example.com", "detect").Output);
    }

    [Fact]
    public async Task Signup_then_settings_against_the_stand_in()
    {
        await using var standIn = await StandIn.StartAsync();
        standIn.Accounts.Create("smoke@example.com");

        Assert.Equal(0, Run("smoke@example.com", "signup").Code);
        string deviceUuid = GlobalSettings.GetDeviceUUID()!;
        Assert.True(await AwsCommunicator.Shared.AddDeviceToAccountAsync("smoke@example.com", "Smoke PC", deviceUuid));
        standIn.Accounts.Approve("smoke@example.com", deviceUuid);

        var (code, output) = Run("smoke@example.com", "settings");
        Assert.True(code == 0, output);
        Assert.Contains("premium=0", output);
        Assert.Contains("jwtLen=", output);
    }
}
