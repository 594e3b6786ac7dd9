/*
 * EF Core context over outbox rows, with a composite index on flush time, then receive time.
 */
using Microsoft.EntityFrameworkCore;

namespace ZalmeVel.Outbox;

public class OutboxContext : DbContext
{
    public DbSet<OutboxRow> Rows => Set<OutboxRow>();

    public OutboxContext(DbContextOptions<OutboxContext> options) : base(options) { }

    protected override void OnModelCreating(ModelBuilder mb)
    {
        // FlushedAt leads, so a filter on it can also use the index's ReceivedAt order.
        mb.Entity<OutboxRow>().HasIndex(r => new { r.FlushedAt, r.ReceivedAt });
    }
}
