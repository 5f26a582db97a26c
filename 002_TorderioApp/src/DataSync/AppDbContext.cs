using Microsoft.EntityFrameworkCore;

namespace Torderio.App.DataSync;

/// <summary>EF Core context over db.sqlite; the queue of captures waiting for upload.</summary>
public sealed class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    public DbSet<ImagesItem> Images => Set<ImagesItem>();
    public DbSet<EventsItem> Events => Set<EventsItem>();
    public DbSet<TamperItem> Tampers => Set<TamperItem>();
}
