/*
 * Runs against a database created by TestDb and goes through the order repository. The first test
 * deletes orders one call at a time and shows what each overload returns. The second checks that
 * ExecuteInTransactionScope commits its work, rolls back when the delegate throws, and joins a
 * transaction that is already open instead of starting its own.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using static Melnolio.Common.Infrastructure.DataBase.Tests.WriteTests;

namespace Melnolio.Common.Infrastructure.DataBase.Tests;

public class DeleteAndTransactionTests
{
    [Fact]
    public async Task Deletes_report_by_their_rules()
    {
        await using var db = await TestDb.Create();
        var (scope, orders) = db.Orders();
        await using var _ = scope;
        // Eight orders are created, o0 to o7, with amounts 0 to 7.
        var rows = Enumerable.Range(0, 8).Select(i => NewOrder("o" + i, i)).ToArray();
        await orders.AddRange(rows);
        var id = rows.Select(o => o.Id).ToArray();
        var missing = Guid.NewGuid();

        Assert.True(await orders.Delete(id[0]));
        Assert.False(await orders.Delete(id[0]));
        // Deleting an empty set of ids returns true.
        Assert.True(await orders.Delete(Array.Empty<Guid>()));
        // A repeated id makes this call return false.
        Assert.False(await orders.Delete([id[1], id[1]]));
        // A single missing id among existing ids makes this call return false.
        Assert.False(await orders.Delete([id[2], missing]));
        Assert.True(await orders.Delete([id[3]], default));
        // The predicate overload returns the number of rows it removed. Only o4 has amount 4.
        Assert.Equal(1, await orders.Delete(o => o.Amount == 4));
        Assert.True(await orders.DeleteAsync(id[5], default));
        Assert.False(await orders.DeleteAsync(missing, default));
        // DeleteManyAsync with no ids returns false, the opposite of Delete with an empty set.
        Assert.False(await orders.DeleteManyAsync([], default));
        // DeleteManyAsync returns true even though one of its ids is missing.
        Assert.True(await orders.DeleteManyAsync([id[6], missing], default));

        // Only o7 remains. The duplicate-id call and the missing-id call returned false, yet they
        // still removed id[1] and id[2].
        Assert.Equal(["o7"], (await orders.Search(q => q, q => q.OrderBy(o => o.Code), default)).Select(o => o.Code));
    }

    [Fact]
    public async Task ExecuteInTransactionScope_commits_rolls_back_on_a_throw_and_joins_an_outer_transaction()
    {
        await using var db = await TestDb.Create();
        var (scope, orders) = db.Orders();
        await using var _ = scope;
        var context = db.Get<ShopDbContext>(scope);
        // Each call adds one order and saves it inside the repository's transaction scope.
        Task<bool> Add(string code) => orders.ExecuteInTransactionScope(async () =>
        {
            await context.Orders.AddAsync(NewOrder(code));
            await context.SaveChangesAsync();
            return true;
        }, IsolationLevel.ReadCommitted, default);

        Assert.True(await Add("committed"));
        // The inner Add saves "thrown" inside the outer scope. The throw that follows rolls back
        // the outer scope, and "thrown" is rolled back with it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => orders.ExecuteInTransactionScope<bool>(async () =>
        {
            await Add("thrown");
            throw new InvalidOperationException();
        }, IsolationLevel.ReadCommitted, default));
        // The outer transaction is disposed without a commit, so the "joined" row it took in is
        // rolled back.
        await using (var outer = await context.Database.BeginTransactionAsync())
        {
            await Add("joined");
            // Add did not replace the open transaction. It ran inside it.
            Assert.Same(outer, context.Database.CurrentTransaction);
        }

        // Drops the tracked orders left over from the rolled-back saves before the rows are read
        // back.
        context.ChangeTracker.Clear();
        Assert.Equal(["committed"], await context.Orders.Select(o => o.Code).ToArrayAsync());
    }
}
