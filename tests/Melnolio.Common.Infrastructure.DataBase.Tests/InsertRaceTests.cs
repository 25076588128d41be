/*
 * Simulates losing an insert race. The create callback, Competing, runs after the repository's
 * lookup has found nothing. It first commits a "winner" row with the same id on a separate
 * context, then returns a "loser" with that id, so the repository's own insert collides. AddOrGet,
 * Upsert and ForceUpdate must each recover by working on the winner. The same recovery is checked
 * on PostgreSQL and on a shared-cache SQLite database.
 */
using Melnolio.Common.Domain.DataBase.Repositories;
using Melnolio.Common.Infrastructure.DataBase.Repositories;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using static Melnolio.Common.Infrastructure.DataBase.Tests.WriteTests;

namespace Melnolio.Common.Infrastructure.DataBase.Tests;

/// <summary>
/// A competing insert of the same key, committed on another connection after the lookup found nothing.
/// </summary>
public class InsertRaceTests
{
    /// <summary>
    /// The returned factory commits the winner itself before handing back the loser. The collision
    /// is therefore guaranteed rather than left to timing.
    /// </summary>
    private static Func<Order> Competing(Func<ShopDbContext> other, Guid id) => () =>
    {
        using var context = other();
        context.Orders.Add(NewOrder($"winner {id}", 1, id));
        // BaseDbContext.SaveChanges(CancellationToken) hides the synchronous one.
        ((DbContext)context).SaveChanges();
        return NewOrder($"loser {id}", 2, id);
    };

    [Fact]
    public async Task Lost_insert_race_on_PostgreSQL_returns_and_updates_the_winner()
    {
        await using var db = await TestDb.Create();
        var (scope, orders) = db.Orders();
        await using var _ = scope;
        // Each call opens a new scope, which gives a separate context from the one the repository
        // uses.
        var other = () => db.Scope().ServiceProvider.GetService(typeof(ShopDbContext)) as ShopDbContext ?? throw new();

        Guid first = Guid.NewGuid(), second = Guid.NewGuid(), third = Guid.NewGuid();
        var got = await orders.AddOrGet(first, Competing(other, first), default);
        // AddOrGet returns the stored winner with Created false. The loser is discarded.
        Assert.Equal(($"winner {first}", false), (got.Entity.Code, got.Created));

        // With a winner in place, both calls report Updated, and each applies its update action to
        // the winner.
        var upserted = await orders.Upsert(second, Competing(other, second), o => o.Name = "updated", null);
        Assert.Equal(UpsertStatus.Updated, upserted.Status);
        var forced = await orders.ForceUpdate(third, Competing(other, third), o => o.Name = "forced");
        Assert.Equal(UpsertStatus.Updated, forced.status);

        var rows = await orders.GetListByIds([second, third], default);
        // Ordering by o.Id == third puts second first, so the expected names are "updated" and
        // then "forced".
        Assert.Equal(["updated", "forced"], rows.OrderBy(o => o.Id == third).Select(o => o.Name));
    }

    [Fact]
    public async Task Lost_insert_race_on_SQLite_is_recovered()
    {
        // The database is a named in-memory SQLite database with a shared cache. The name is
        // unique per run.
        var source = $"Data Source=race{Guid.NewGuid():N};Mode=Memory;Cache=Shared";
        await using var keepAlive = new SqliteConnection(source);
        // An in-memory SQLite database is discarded when its last connection closes. This
        // connection stays open so the database outlives the short-lived contexts.
        await keepAlive.OpenAsync();
        ShopDbContext Open() => TestDb.Sqlite(new SqliteConnection(source));
        await using var context = Open();
        await context.Database.EnsureCreatedAsync();
        // The repository is built directly on this context, with no interceptors.
        var orders = new OrderRepository(new DbRepositoryConstructor<ShopDbContext, Order> { DbContext = context, Interceptors = [] });

        var id = Guid.NewGuid();
        var forced = await orders.ForceUpdate(id, Competing(Open, id), o => o.Name = "forced");

        // The returned entity is the winner, recognised by its code.
        Assert.Equal((UpsertStatus.Updated, $"winner {id}"), (forced.status, forced.entity.Code));
        // Only one row exists, and it carries the forced name.
        Assert.Equal("forced", (await Open().Orders.SingleAsync()).Name);
    }
}
