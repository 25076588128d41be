/*
 * Tests the repository's write methods on orders: add, conditional add, update by id, predicate or
 * tracked entity, upsert, force-update, SQL bulk updates and CreateAsync/UpdateAsync with the
 * tenant session setting. Most tests write through one scope and check the rows through a second
 * scope. Tenant and NewOrder are reused by the other test classes through a static import.
 */
using Melnolio.Common.Domain.DataBase.Repositories;
using Melnolio.Common.Infrastructure.DataBase.Abstractions.Exceptions;
using Melnolio.Common.Infrastructure.DataBase.Repositories;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Melnolio.Common.Infrastructure.DataBase.Tests;

public class WriteTests
{
    /// <summary>
    /// One random tenant per test run. Every NewOrder belongs to it.
    /// </summary>
    public static readonly Guid Tenant = Guid.NewGuid();

    /// <summary>
    /// Name starts equal to Code. Pass id when a test needs to know the key in advance.
    /// </summary>
    public static Order NewOrder(string code, decimal amount = 0, Guid? id = null)
        => new() { Id = id ?? Guid.NewGuid(), TenantId = Tenant, Code = code, Name = code, Amount = amount };

    [Fact]
    public async Task Adds_and_updates_through_the_repository()
    {
        await using var db = await TestDb.Create();
        var (scope, orders) = db.Orders();
        await using var _ = scope;

        var a = NewOrder("a");
        await orders.Add(a);
        await orders.AddRange([NewOrder("b", 1), NewOrder("c", 2)]);
        // A false condition skips the insert, so "x" never appears in the final check.
        Assert.False((await orders.AddIf(NewOrder("x"), _ => Task.FromResult(false))).IsCondition);
        Assert.True((await orders.AddIf(NewOrder("d", 3), _ => Task.FromResult(true))).IsCondition);

        // Update by id throws InvalidOperationException when no row has the id.
        Assert.Equal("a1", (await orders.Update(a.Id, o => o.Name = "a1")).Name);
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await orders.Update(Guid.NewGuid(), o => o.Name = "?"));
        // Orders c (amount 2) and d (3) match, so they become 12 and 13.
        Assert.Equal(2, (await orders.Update(o => o.Amount >= 2, o => o.Amount += 10)).Count);
        await orders.UpdateForEach(o => o.Code == "b", o => o.Name = "b1");
        // The pair reads (row found, update applied): found but refused gives (true, false), a
        // missing id gives (false, false).
        Assert.Equal((true, false), await orders.UpdateIf(a.Id, o => o.Name = "no", _ => Task.FromResult(false)));
        Assert.Equal((false, false), await orders.UpdateIf(Guid.NewGuid(), o => o.Name = "no", _ => Task.FromResult(true)));
        Assert.Equal((true, true), await orders.UpdateIf(a.Id, o => o.Name = "a2", _ => Task.FromResult(true)));
        Assert.Equal("a3", (await orders.UpdateExistingOrThrow(a.Id, o => o.Name = "a3")).Name);
        // Unlike Update, this throws the library's not-found exception.
        await Assert.ThrowsAsync<MelnolioEntityNotFoundException>(() => orders.UpdateExistingOrThrow(Guid.NewGuid(), o => o.Name = "?"));
        Assert.False(await orders.UpdateWithPredicateAsync(a.Id, _ => Task.FromResult(false), o => o.Name = "no"));
        Assert.True(await orders.UpdateWithPredicateAsync(a.Id, _ => Task.FromResult(true), o => o.Name = "a4"));
        var tracked = (await orders.FindForUpdate(o => o.Id == a.Id, default))!;
        // A false condition gives Skipped and leaves the name "a4".
        Assert.Equal(UpsertStatus.Skipped, (await orders.UpdateExisting(tracked, o => o.Name = "no", _ => false, default)).Status);

        // A second scope, so the check reads rows from the database rather than entities tracked
        // by the first scope.
        var (check, read) = db.Orders();
        await using var __ = check;
        var all = (await read.Search(q => q, q => q.OrderBy(o => o.Code), default)).ToDictionary(o => o.Code);
        Assert.Equal(["a", "b", "c", "d"], all.Keys);
        Assert.Equal(("a4", "b1", 12m, 13m), (all["a"].Name, all["b"].Name, all["c"].Amount, all["d"].Amount));
    }

    [Fact]
    public async Task AddOrGet_and_Upsert_create_update_or_skip()
    {
        await using var db = await TestDb.Create();
        var (scope, orders) = db.Orders();
        await using var _ = scope;
        var id = Guid.NewGuid();

        Assert.True((await orders.AddOrGet(id, () => NewOrder("a", id: id), default)).Created);
        // The predicate finds the order with code "a", so the factory is not used and the original
        // id comes back.
        var existing = await orders.AddOrGet(o => o.Code == "a", () => NewOrder("a2"), default);
        Assert.Equal((id, false), (existing.Entity.Id, existing.Created));

        Assert.Equal(UpsertStatus.Created, (await orders.Upsert(Guid.NewGuid(), () => NewOrder("b"), o => o.Name = "no", null)).Status);
        // Order a has amount 0, so the condition passes and amount becomes 5. The next call then
        // sees 5 and skips.
        Assert.Equal(UpsertStatus.Updated, (await orders.Upsert(id, () => NewOrder("?"), o => o.Amount = 5, o => o.Amount == 0)).Status);
        Assert.Equal(UpsertStatus.Skipped, (await orders.Upsert(o => o.Code == "a", () => NewOrder("?"), o => o.Amount = 7, o => o.Amount == 0)).Status);
        Assert.Equal(UpsertStatus.Updated, (await orders.Upsert(o => o.Code == "b", o => o.Amount = 2)).Status);
        Assert.Equal(UpsertStatus.Updated, (await orders.Upsert(id, o => o.Name = "a1", null, default)).Status);
        // With no factory, a missing id creates a default order, whose Code is empty.
        var created = await orders.Upsert(Guid.NewGuid(), o => o.Name = "no", null, default);
        Assert.Equal((UpsertStatus.Created, ""), (created.Status, created.Entity.Code));
        Assert.Equal(UpsertStatus.Created, (await orders.ForceUpdate(Guid.NewGuid(), () => NewOrder("c"), o => o.Name = "no")).status);
        Assert.Equal(UpsertStatus.Updated, (await orders.ForceUpdate(id, () => NewOrder("?"), o => o.Amount = 9)).status);

        var (check, read) = db.Orders();
        await using var __ = check;
        var row = await read.GetById(id, default);
        Assert.Equal(("a1", 9m), (row.Name, row.Amount));
        Assert.Equal(2m, (await read.FindBy(o => o.Code == "b", default)).Amount);
        // Four rows: a, b, the default order and c.
        Assert.Equal(4, await read.Count(q => q, default));
    }

    [Fact]
    public async Task Bulk_updates_set_properties_in_SQL()
    {
        await using var db = await TestDb.Create();
        var (scope, orders) = db.Orders();
        await using var _ = scope;
        Order a = NewOrder("a"), b = NewOrder("b"), c = NewOrder("c");
        await orders.AddRange([a, b, c]);

        Assert.True(await orders.Update(a.Id, s => s.SetProperty(o => o.Amount, 1m)));
        // The single-id forms return whether a row changed, so a missing id gives false.
        Assert.False(await orders.Update(Guid.NewGuid(), s => s.SetProperty(o => o.Amount, 1m)));
        Assert.True(await orders.Update(b.Id, () => s => s.SetProperty(o => o.Amount, 2m)));
        Assert.True(await orders.UpdateAsync(c.Id, s => s.SetProperty(o => o.Amount, 3m)));
        Assert.Equal(2, await orders.Update([a.Id, b.Id], s => s.SetProperty(o => o.Name, "ab")));
        // List forms return the count of changed rows. Unknown ids are ignored: three ids, two
        // rows.
        Assert.Equal(2, await orders.UpdateAsync([b.Id, c.Id, Guid.NewGuid()], s => s.SetProperty(o => o.State, OrderState.Paid)));
        // Only c (amount 3) is above 2.
        Assert.Equal(1, await orders.Update(o => o.Amount > 2, s => s.SetProperty(o => o.Name, "big")));

        var rows = await orders.GetListByIds([a.Id, b.Id, c.Id], default);
        Assert.Equal(["a ab 1 Draft", "b ab 2 Paid", "c big 3 Paid"],
            rows.Select(o => $"{o.Code} {o.Name} {o.Amount:0} {o.State}").Order());
    }

    [Fact]
    public async Task CreateAsync_and_UpdateAsync_set_the_tenant_setting_in_the_callers_transaction()
    {
        await using var db = await TestDb.Create();
        var (scope, orders) = db.Orders();
        await using var _ = scope;
        var context = db.Get<ShopDbContext>(scope);
        // The setting name is an interpolated value, so it goes to PostgreSQL as a parameter. With
        // its second argument true, current_setting returns null rather than failing when the
        // setting is absent.
        var setting = () => context.Database
            .SqlQuery<string>($"SELECT current_setting({TenantedDbContextExtensions.TenantIdSessionSetting}, true) AS \"Value\"")
            .SingleAsync();

        Order created;
        await using (var transaction = await context.Database.BeginTransactionAsync())
        {
            created = await orders.CreateAsync(NewOrder("a", 1), null, default);
            Assert.Equal(Tenant.ToString(), await setting());
            await transaction.CommitAsync();
        }

        // The tracker is cleared between the failing calls so an entity left from one call cannot
        // affect the next.
        context.ChangeTracker.Clear();
        // Reusing an existing id must throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => orders.CreateAsync(NewOrder("b", id: created.Id), null, default));
        context.ChangeTracker.Clear();
        // A predicate that matches an existing row makes CreateAsync throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => orders.CreateAsync(NewOrder("c"), o => o.Code == "a", default));
        context.ChangeTracker.Clear();
        // Updating an order that is not in the table returns null.
        Assert.Null(await orders.UpdateAsync(NewOrder("missing"), null, default));

        await using (var transaction = await context.Database.BeginTransactionAsync())
        {
            created.Name = "renamed";
            // The transaction is never committed and rolls back when disposed. Only the setting
            // inside it is checked.
            Assert.Equal("renamed", (await orders.UpdateAsync(created, o => o.Code == "a", default))!.Name);
            Assert.Equal(Tenant.ToString(), await setting());
        }
    }
}
