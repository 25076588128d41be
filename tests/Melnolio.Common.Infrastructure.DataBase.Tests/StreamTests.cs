/*
 * Checks the repository's streaming reads. Every overload must yield all rows in the requested
 * order. The transaction a stream opens must commit only when the stream is read to the end and
 * roll back when the reader stops early. A stream started inside a caller's transaction must leave
 * that transaction alone.
 */
using System.Data;
using Melnolio.Common.Domain.DataBase.Enums;
using Microsoft.EntityFrameworkCore;
using static Melnolio.Common.Infrastructure.DataBase.Tests.WriteTests;

namespace Melnolio.Common.Infrastructure.DataBase.Tests;

public class StreamTests
{
    [Fact]
    public async Task Streams_yield_all_rows_in_order()
    {
        await using var db = await TestDb.Create();
        var (scope, orders) = db.Orders();
        await using var _ = scope;
        // Inserted as c, a, b, so the a, b, c result shows that byCode sorted the rows.
        await orders.AddRange([NewOrder("c"), NewOrder("a"), NewOrder("b")]);
        Func<IQueryable<Order>, IOrderedQueryable<Order>> byCode = q => q.OrderBy(o => o.Code);
        string[] all = ["a", "b", "c"];

        // These cover the entity and projected overloads with defaults, with isolation level and
        // lock mode, and with a cancellation token.
        Assert.Equal(all, await orders.SearchAsStream(q => q, byCode).Select(o => o.Code).ToArrayAsync());
        Assert.Equal(all, await orders.SearchAsStream(q => q, byCode, o => o.Code).ToArrayAsync());
        Assert.Equal(all, await orders.SearchAsStream(q => q, byCode, IsolationLevel.ReadCommitted, SelectLockMode.Update).Select(o => o.Code).ToArrayAsync());
        Assert.Equal(all, await orders.SearchAsStream(q => q, byCode, o => o.Code, IsolationLevel.ReadCommitted, SelectLockMode.Update).ToArrayAsync());
        Assert.Equal(all, await orders.SearchStreamAsync(q => q, byCode, o => o.Code, IsolationLevel.ReadCommitted, SelectLockMode.Update, default).ToArrayAsync());
        Assert.Equal(all, await orders.StreamAsync(q => q, byCode, SelectLockMode.Update, default, IsolationLevel.ReadCommitted).Select(o => o.Code).ToArrayAsync());
    }

    [Fact]
    public async Task Stream_transaction_commits_after_the_last_row_rolls_back_on_an_early_stop_and_leaves_an_outer_one_alone()
    {
        await using var db = await TestDb.Create();
        var (scope, orders) = db.Orders();
        await using var _ = scope;
        var context = db.Get<ShopDbContext>(scope);
        await orders.AddRange([NewOrder("a"), NewOrder("b")]);

        // The query is built inside the stream's transaction, so a row written there shares its fate.
        Func<IQueryable<Order>, IQueryable<Order>> Writing(string name) => q =>
        {
            context.Tags.Add(new Tag { Name = name });
            ((DbContext)context).SaveChanges();
            return q;
        };
        Func<IQueryable<Order>, IOrderedQueryable<Order>> byCode = q => q.OrderBy(o => o.Code);

        // Read to the end, so the "full" tag commits.
        await orders.StreamAsync(Writing("full"), byCode, SelectLockMode.None, default, IsolationLevel.ReadCommitted).ToArrayAsync();
        // Take(1) stops after one of the two rows, so the stream's transaction rolls back and
        // "stopped" is lost.
        await orders.StreamAsync(Writing("stopped"), byCode, SelectLockMode.None, default, IsolationLevel.ReadCommitted).Take(1).ToArrayAsync();
        await orders.SearchStreamAsync(Writing("full projected"), byCode, o => o.Code, IsolationLevel.ReadCommitted, SelectLockMode.None, default).ToArrayAsync();
        await orders.SearchStreamAsync(Writing("stopped projected"), byCode, o => o.Code, IsolationLevel.ReadCommitted, SelectLockMode.None, default).Take(1).ToArrayAsync();
        // Inside an outer transaction the streams must neither commit nor end it. Their tags go
        // with the outer rollback.
        await using (var outer = await context.Database.BeginTransactionAsync())
        {
            await orders.StreamAsync(Writing("outer"), byCode, SelectLockMode.None, default, IsolationLevel.ReadCommitted).ToArrayAsync();
            await orders.SearchStreamAsync(Writing("outer projected"), byCode, o => o.Id, IsolationLevel.ReadCommitted, SelectLockMode.None, default).ToArrayAsync();
            await orders.SearchAsStream(Writing("outer search"), byCode, IsolationLevel.ReadCommitted, SelectLockMode.Update).ToArrayAsync();
            await orders.SearchAsStream(Writing("outer search projected"), byCode, o => o.Id, IsolationLevel.ReadCommitted, SelectLockMode.Update).ToArrayAsync();
            // The outer transaction is still current after four streams have finished.
            Assert.NotNull(context.Database.CurrentTransaction);
            await outer.RollbackAsync();
        }

        // Only the two streams that ran to the end with no outer transaction leave a tag.
        Assert.Equal(["full", "full projected"], await context.Tags.AsNoTracking().Select(t => t.Name).OrderBy(n => n).ToArrayAsync());
    }
}
