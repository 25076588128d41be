/*
 * Stores two orders, "a" and "b", and exercises each read overload of the order repository against
 * them and against an id that does not exist. The first test covers lookups by id, by predicate
 * and by several ids, plus the existence checks and counts. It also shows which exception each
 * overload throws for the missing id. The second test shows that FindBy applies the predicate to
 * the set it is given.
 */
using System.Data;
using Melnolio.Common.Domain.DataBase.Enums;
using Melnolio.Common.Infrastructure.DataBase.Abstractions.Exceptions;
using static Melnolio.Common.Infrastructure.DataBase.Tests.WriteTests;

namespace Melnolio.Common.Infrastructure.DataBase.Tests;

public class ReadTests
{
    [Fact]
    public async Task Reads_find_get_and_check_rows()
    {
        await using var db = await TestDb.Create();
        var (scope, orders) = db.Orders();
        await using var _ = scope;
        Order a = NewOrder("a", 1), b = NewOrder("b", 2);
        await orders.AddRange([a, b]);
        var missing = Guid.NewGuid();
        // Including a missing id shows that the multi-id reads skip it: each returns the two
        // stored rows.
        Guid[] ids = [a.Id, b.Id, missing];

        Assert.Equal("a", (await orders.FindById(a.Id, default))!.Code);
        // FindById returns null for a missing id, even with a lock requested.
        Assert.Null(await orders.FindById(missing, IsolationLevel.ReadCommitted, SelectLockMode.Update, default));
        Assert.Equal("b", await orders.FindById(b.Id, o => o.Code, default));
        Assert.Equal("a", (await orders.GetById(a.Id, default)).Code);
        Assert.Equal("a", (await orders.GetById(a.Id, IsolationLevel.ReadCommitted, SelectLockMode.Update, default)).Code);
        Assert.Equal("b", (await orders.Get(b.Id, SelectLockMode.None))!.Code);
        Assert.Equal(2m, await orders.Get(b.Id, o => o.Amount));
        Assert.Equal("a", (await orders.GetOrThrow(a.Id)).Code);
        Assert.Equal("a", (await orders.GetOrThrow(a.Id, SelectLockMode.Update)).Code);
        Assert.Equal("b", (await orders.GetByIdAsync(b.Id))!.Code);
        Assert.Equal("a", (await orders.TryGetAsReadonly(a.Id))!.Code);
        Assert.Null(await orders.TryGetProjectedReadonly(missing, o => o.Code));
        Assert.Equal("b", await orders.GetProjectedReadonlyOrThrow(b.Id, o => o.Code));
        Assert.Equal("a", (await orders.GetAsReadonlyOrThrow(a.Id)).Code);

        // GetById throws InvalidOperationException for a missing id, while GetOrThrow throws
        // MelnolioEntityNotFoundException.
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await orders.GetById(missing, default));
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await orders.GetById(missing, o => o.Code, default));
        var notFound = await Assert.ThrowsAsync<MelnolioEntityNotFoundException>(() => orders.GetOrThrow(missing));
        // The not-found message includes the missing id.
        Assert.Contains(missing.ToString(), notFound.Message);
        await Assert.ThrowsAsync<MelnolioEntityNotFoundException>(() => orders.GetOrThrow(missing, SelectLockMode.Update));
        await Assert.ThrowsAsync<MelnolioEntityNotFoundException>(() => orders.GetProjectedReadonlyOrThrow(missing, o => o.Code));
        await Assert.ThrowsAsync<MelnolioEntityNotFoundException>(() => orders.GetAsReadonlyOrThrow(missing));

        Assert.Equal("b", (await orders.FindBy(o => o.Amount > 1, IsolationLevel.ReadCommitted, SelectLockMode.Update, default)).Code);
        // In this overload the projection comes first and the predicate second.
        Assert.Equal(1m, await orders.FindBy(o => o.Amount, o => o.Code == "a", default));
        Assert.Equal(2, (await orders.GetByIds(ids, default)).Count);
        Assert.Equal(2, (await orders.GetByIds(ids, IsolationLevel.ReadCommitted, SelectLockMode.Update, default)).Count);
        Assert.Equal(["a", "b"], (await orders.GetListByIds(ids, o => o.Code, default)).Order());
        Assert.Equal(2, (await orders.GetMany(ids, SelectLockMode.Update)).Length);
        // Where(_ => true) passes a lazily evaluated sequence rather than an array.
        Assert.Equal(2, (await orders.GetManyAsReadonly(ids.Where(_ => true))).Count);
        Assert.Equal(2, (await orders.GetByIdsAsync(ids, SelectLockMode.Update)).Length);
        Assert.Equal(2, (await orders.GetByIdsAsync(ids, CancellationToken.None)).Length);
        Assert.Equal([1m, 2m], (await orders.GetByIdsAsync(ids, o => o.Amount)).Order());

        Assert.True(await orders.Has(a.Id));
        // Has returns only the ids that exist. Ordering by id == b.Id puts a first.
        Assert.Equal([a.Id, b.Id], (await orders.Has(ids)).OrderBy(id => id == b.Id));
        Assert.False(await orders.IsExistId(missing, default));
        Assert.Equal(2, (await orders.GetExistIds(ids, default)).Count);
        Assert.True(await orders.ExistsByIdAsync(b.Id, default));
        // No order has an amount above 2.
        Assert.False(await orders.Any(o => o.Amount > 2, default));
        Assert.True(await orders.IsExist(o => o.Amount > 1, IsolationLevel.ReadCommitted, SelectLockMode.None, default));
        Assert.Equal(1, await orders.Count(o => o.Amount > 1, default));
    }

    [Fact]
    public async Task FindBy_applies_the_set_it_is_given()
    {
        await using var db = await TestDb.Create();
        var (scope, orders) = db.Orders();
        await using var _ = scope;
        await orders.AddRange([NewOrder("a", 1), NewOrder("b", 2)]);

        // The set keeps only amounts above 1, so "a" is not in it and the result is null.
        Assert.Null(await orders.FindBy(set => set.Where(o => o.Amount > 1), o => o.Code == "a", default));
        Assert.Equal("b", (await orders.FindBy(set => set.Where(o => o.Amount > 1), o => o.Code != "", default)).Code);
    }
}
