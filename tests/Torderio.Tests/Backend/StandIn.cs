extern alias standin;
using standin::Torderio.Stubs.Backend;
using Torderio.App.Authentication;
using Torderio.App.E2EE;
using Torderio.App.Settings;

namespace Torderio.Tests.Backend;

/// <summary>
/// A fresh backend stand-in on a free loopback port with the app pointed at it (dev stage), and this
/// device's own state cleared, as on a computer that has never registered.
/// </summary>
internal sealed class StandIn : IAsyncDisposable
{
    private StandIn(BackendServer server) => Server = server;

    public BackendServer Server { get; }

    public Accounts Accounts => Server.Accounts;

    public static async Task<StandIn> StartAsync()
    {
        var server = await BackendServer.StartAsync(0);
        Environment.SetEnvironmentVariable("NC_BACKEND_URL", server.BaseUrl);
        GlobalSettings.Load();
        GlobalSettings.SetUsername(null);
        GlobalSettings.SetPassword(null);
        GlobalSettings.SetDeviceUUID(null);
        GlobalSettings.SetAccountEmail(null);
        GlobalSettings.SetDeviceName(null);
        E2EEKeyStore.Shared.Reset();
        SessionManager.ApprovalPollInterval = TimeSpan.FromMilliseconds(100);
        return new StandIn(server);
    }

    /// <summary>Registers this device to a new owner account and lets the owner approve it.</summary>
    public async Task<string> RegisterAsync(string email)
    {
        Accounts.Create(email);
        await SessionManager.Shared.AddDeviceToAccountAsync(email, "Test PC");
        Accounts.Approve(email, GlobalSettings.GetDeviceUUID()!);
        await WaitUntil(() => SessionManager.Shared.State == AuthState.Session);
        return GlobalSettings.GetDeviceUUID()!;
    }

    public static async Task WaitUntil(Func<bool> condition)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(20); !condition(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < deadline, "timed out");
    }

    public ValueTask DisposeAsync() => Server.DisposeAsync();
}
