using Torderio.App.DataSync;
using Xunit;

namespace Torderio.Tests.DataSync;

/// <summary>
/// Shares the app database with other tests, so it must not run alongside them.
/// </summary>
[Collection("global")]
public class AppDbTests
{
    [Fact]
    public void PurgeAllCaptures_empties_every_table()
    {
        AppDb.EnsureCreated();
        using (var ctx = AppDb.CreateContext())
        {
            ctx.Images.Add(new ImagesItem());
            ctx.Events.Add(new EventsItem());
            ctx.Tampers.Add(new TamperItem());
            ctx.SaveChanges();
        }

        AppDb.PurgeAllCaptures("test");

        using var check = AppDb.CreateContext();
        Assert.Equal(0, check.Images.Count() + check.Events.Count() + check.Tampers.Count());
    }

    [Fact]
    public async Task DropForeignRows_keeps_current_and_unregistered_rows()
    {
        AppDb.EnsureCreated();
        // Purge first, so that rows left by other tests don't skew the counts.
        AppDb.PurgeAllCaptures("test setup");
        using (var ctx = AppDb.CreateContext())
        {
            ctx.Images.AddRange(new ImagesItem { DeviceUuid = "current" }, new ImagesItem { DeviceUuid = "old" }, new ImagesItem { DeviceUuid = null });
            ctx.Tampers.Add(new TamperItem { DeviceUuid = null });
            ctx.SaveChanges();
        }

        // Only the "old" row is foreign. Rows with a null DeviceUuid come from before registration
        // and are kept, so 1 row is dropped.
        Assert.Equal(1, await AppDb.DropForeignRowsAsync("current"));

        using var check = AppDb.CreateContext();
        Assert.Equal(new[] { "current", null }, check.Images.OrderBy(x => x.Id).Select(x => x.DeviceUuid).ToArray());
        Assert.Equal(1, check.Tampers.Count());
    }
}
