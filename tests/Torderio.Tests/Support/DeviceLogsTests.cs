extern alias standin;
using System.Text.Json.Nodes;
using Torderio.App.Backend;
using Torderio.App.E2EE;
using Torderio.App.Loop.Subscribers;
using Torderio.App.Settings;
using Torderio.App.Support;
using Torderio.App.Utils;
using Torderio.Tests.Backend;
using OwnerSupport = standin::Torderio.Stubs.Backend.Support;

namespace Torderio.Tests.Support;

[Collection("global")]
public class DeviceLogsTests
{
    [Fact]
    public async Task A_report_goes_to_a_new_ticket_then_to_that_ticket_and_an_unknown_ticket_is_refused()
    {
        await using var standIn = await StandIn.StartAsync();
        await standIn.RegisterAsync("help@example.com");

        DeviceLogsSupport.Sent sent = await DeviceLogsSupport.SendAsync(null, "The dashboard stays empty");
        Assert.True(sent.NewTicket);
        Assert.True(sent.Verified);
        Assert.NotNull(sent.TicketUri);
        DeviceLogsSupport.Ticket open = Assert.Single(await DeviceLogsSupport.ListOpenTicketsAsync());
        Assert.Equal(sent.CreatedAt, open.CreatedAt);

        await DeviceLogsSupport.SendAsync(open.CreatedAt, null);
        OwnerSupport.Ticket ticket = Assert.Single(standIn.Accounts.Find("help@example.com")!.Support.Tickets);
        Assert.Equal(2, ticket.Messages.Count);
        Assert.All(ticket.Messages, m => Assert.True(m["attachments"]![0]!["attested"]!.GetValue<bool>()));

        var refused = await Assert.ThrowsAsync<SupportRefusedException>(() => DeviceLogsSupport.SendAsync("2000-01-01T00:00:00.000Z", "more"));
        Assert.Equal(404, refused.Status);
        Assert.Equal("No such open ticket", refused.ServerMessage);
        Assert.False(refused.IsDailyLimit);
    }

    [Fact]
    public async Task A_refresh_tick_applies_settings_and_keys_and_answers_the_owners_log_requests()
    {
        await using var standIn = await StandIn.StartAsync();
        string deviceUuid = await standIn.RegisterAsync("asks@example.com");
        var owner = standIn.Accounts.Find("asks@example.com")!;
        PrimaryInstance.WaitForElection(TimeSpan.FromSeconds(10));

        standIn.Accounts.ChangeSettings("asks@example.com", new JsonObject { ["imagesPerMonth"] = 777 });
        lock (standIn.Accounts.Gate) owner.E2ee!.Admit(Convert.ToBase64String(Sodium.PublicKeyAuth.GenerateKeyPair().PublicKey));
        string asked = RequestLogs(standIn, owner, deviceUuid, new JsonObject());

        var tick = new RefreshSettingsSubscriber();
        await tick.Action(CancellationToken.None);
        Assert.Equal(777, GlobalSettings.GetImagesPerMonth());
        Assert.Equal(2, E2EEManager.Shared.ActiveDeviceCount);
        Assert.Equal(LogRequestFlow.Result.Sent, LogRequestFlow.Shared.LastResult);
        Assert.Equal("completed", owner.Support.LogRequests[asked].State);
        Assert.Null(E2EEKeyStore.Shared.State.PendingLogUpload);

        // A request that expired before the device saw it is refused with a signed reject.
        long dayAgo = DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeMilliseconds();
        string expired = RequestLogs(standIn, owner, deviceUuid, new JsonObject { ["requestedAt"] = dayAgo - 60_000, ["expiresAt"] = dayAgo });
        await tick.Action(CancellationToken.None);
        Assert.Equal(LogRequestFlow.Result.Rejected, LogRequestFlow.Shared.LastResult);
        Assert.Equal("rejected", owner.Support.LogRequests[expired].State);
        Assert.Equal(LogRequest.ReasonStale, owner.Support.LogRequests[expired].Reason);
    }

    private static string RequestLogs(StandIn standIn, standin::Torderio.Stubs.Backend.Accounts.Account owner, string deviceUuid, JsonObject options)
    {
        lock (standIn.Accounts.Gate)
            return standIn.Server.Support.RequestLogs(owner, owner.Devices[deviceUuid], options)["requestId"]!.GetValue<string>();
    }
}
