/*
 * Tests tenant filtering, row locks, version checks, domain event dispatch, the unit of work,
 * migrations and NOTIFY. Each test runs against its own PostgreSQL database built by TestDb. Most
 * tests resolve ShopDbContext and the order repository from one DI scope and check their results
 * with plain SQL or a second scope. NewOrder and Tenant come from WriteTests through the static
 * import.
 */
using Melnolio.Common.Application.DataBase;
using Melnolio.Common.Domain;
using Melnolio.Common.Domain.DataBase.Enums;
using Melnolio.Common.Infrastructure.DataBase.DomainEvents;
using Melnolio.Common.Infrastructure.DataBase.Extensions;
using Melnolio.Common.Infrastructure.DataBase.Repositories.Interceptors;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using static Melnolio.Common.Infrastructure.DataBase.Tests.WriteTests;

namespace Melnolio.Common.Infrastructure.DataBase.Tests;

/// <summary>
/// Settable tenant holder. A test writes TenantId into the scoped instance before it resolves the
/// repositories of that scope.
/// </summary>
public class CurrentTenant : ITenantContext
{
    public Guid TenantId { get; set; }
}

/// <summary>
/// Keeps each collection passed to Dispatch as one batch. Tests can then count dispatch calls and
/// not only events.
/// </summary>
public class RecordingDispatcher : IDomainEventDispatcher
{
    public List<IReadOnlyCollection<IDomainEvent>> Batches { get; } = [];

    public Task Dispatch(IReadOnlyCollection<IDomainEvent> domainEvents, CancellationToken cancellationToken)
    {
        Batches.Add(domainEvents);
        return Task.CompletedTask;
    }
}

/// <summary>
/// The attributes bind this migration to ShopDbContext, so applying that context's migrations finds
/// it. Up only ensures the Shop schema and adds an empty Notes table with one int column.
/// </summary>
[DbContext(typeof(ShopDbContext))]
[Migration("20261214000000_Notes")]
public class NotesMigration : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.EnsureSchema("Shop");
        migrationBuilder.CreateTable("Notes", table => new { Id = table.Column<int>() }, "Shop");
    }
}

public class ServiceJobsTests
{
    [Fact]
    public async Task Tenanted_repositories_read_only_the_current_tenants_rows()
    {
        await using var db = await TestDb.Create(services =>
        {
            // ITenantContext is resolved from CurrentTenant, so both types give the same scoped
            // object and a TenantId set on one is seen through the other.
            services.AddScoped<CurrentTenant>().AddScoped<ITenantContext>(sp => sp.GetRequiredService<CurrentTenant>());
            services.AddTenantedDbContextBuilder();
        });
        Guid other = Guid.NewGuid();
        await using (var seed = db.Scope())
        {
            var context = db.Get<ShopDbContext>(seed);
            // Seeded in a scope whose tenant is never set. One order is for the test tenant, one
            // for another tenant, and there is a Customer, which has no tenant column.
            context.AddRange(NewOrder("mine"), new Order { TenantId = other, Code = "theirs" }, new Customer { Name = "shared" });
            await context.SaveChangesAsync();
        }

        // Returns the Search codes, then the code FindBy returns for an always-true filter, then
        // the customer count. The count is "1" for every tenant because Customer is not tenanted.
        async Task<string[]> Read(Guid tenant)
        {
            await using var scope = db.Scope();
            db.Get<CurrentTenant>(scope).TenantId = tenant;
            var repository = (OrderRepository)db.Get<IOrderRepository>(scope);
            var orders = await repository.Search(q => q, q => q.OrderBy(o => o.Code), default);
            var customers = await ((CustomerRepository)db.Get<ICustomerRepository>(scope)).Count(q => q, default);
            return [.. orders.Select(o => o.Code), (await repository.FindBy(set => set, _ => true, default)).Code, customers.ToString()];
        }

        Assert.Equal(["mine", "mine", "1"], await Read(Tenant));
        Assert.Equal(["theirs", "theirs", "1"], await Read(other));
    }

    [Fact]
    public async Task ForUpdate_locks_the_row_on_the_server_and_None_does_not()
    {
        await using var db = await TestDb.Create();
        var (scope, orders) = db.Orders();
        await using var _ = scope;
        var order = NewOrder("a");
        await orders.Add(order);
        var context = db.Get<ShopDbContext>(scope);

        // A second connection asks for the row with FOR UPDATE NOWAIT. lock_not_available means
        // another transaction holds the row lock. On success the autocommitted statement frees its
        // own lock at once.
        async Task<bool> LockedElsewhere()
        {
            await using var connection = new NpgsqlConnection(db.ConnectionString);
            await connection.OpenAsync();
            await using var command = new NpgsqlCommand("SELECT 1 FROM \"Shop\".\"Orders\" WHERE \"Id\" = @id FOR UPDATE NOWAIT", connection);
            command.Parameters.AddWithValue("id", order.Id);
            try { await command.ExecuteScalarAsync(); return false; }
            catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.LockNotAvailable) { return true; }
        }

        await using (var transaction = await context.Database.BeginTransactionAsync())
        {
            // SelectLockMode.None must add no lock, both through the query extension and through
            // the repository's Get.
            await context.Orders.ForUpdate(SelectLockMode.None).FirstAsync(o => o.Id == order.Id);
            await orders.Get(order.Id, SelectLockMode.None);
            Assert.False(await LockedElsewhere());
            await context.Orders.Where(o => o.Id == order.Id).ForUpdate().FirstAsync();
            Assert.True(await LockedElsewhere());
            await transaction.CommitAsync();
        }
        // Committing the transaction frees the lock that ForUpdate took.
        Assert.False(await LockedElsewhere());

        await using (var transaction = await context.Database.BeginTransactionAsync())
        {
            // GetOrThrow with Update takes the lock. The uncommitted transaction rolls back when
            // disposed.
            await orders.GetOrThrow(order.Id, SelectLockMode.Update);
            Assert.True(await LockedElsewhere());
        }
    }

    [Fact]
    public async Task Version_grows_on_each_saved_change_and_a_stale_copy_fails()
    {
        await using var db = await TestDb.Create();
        await using var scope = db.Scope();
        await using var staleScope = db.Scope();
        var context = db.Get<ShopDbContext>(scope);
        var order = NewOrder("a");
        context.Add(order);
        await context.SaveChangesAsync();
        // Loaded in its own scope right after the insert, so this copy keeps Version 1.
        var stale = await db.Get<ShopDbContext>(staleScope).Orders.SingleAsync();

        order.Name = "b";
        await context.SaveChangesAsync();
        // A save with no changes must not bump Version. The sync SaveChanges below must bump it
        // like the async one: 1 after insert, 2 for "b", 3 for "c".
        await context.SaveChangesAsync();
        order.Name = "c";
        ((DbContext)context).SaveChanges();

        Assert.Equal((3, 1), (order.Version, stale.Version));
        stale.Name = "stale";
        // The stale copy still carries Version 1, so its update matches no row and fails.
        await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => db.Get<ShopDbContext>(staleScope).SaveChangesAsync());
    }

    [Fact]
    public async Task Domain_events_of_a_save_reach_the_dispatcher_once_and_none_after_a_failed_save()
    {
        var dispatcher = new RecordingDispatcher();
        // The dispatcher is a singleton the test keeps. UseDomainEventDispatch(sp) attaches the
        // registered interceptor to the context options.
        await using var db = await TestDb.Create(
            services => services.AddDomainEventDispatchInterceptor().AddSingleton<IDomainEventDispatcher>(dispatcher),
            configureContext: (sp, builder) => builder.UseDomainEventDispatch(sp));
        await using var scope = db.Scope();
        var context = db.Get<ShopDbContext>(scope);
        Order a = NewOrder("a"), b = NewOrder("b");
        a.Raise(new OrderPaid(a.Id));
        b.Raise(new OrderPaid(b.Id));
        context.AddRange(a, b);

        await context.SaveChangesAsync();
        await context.SaveChangesAsync();
        // The second, empty save must not dispatch again, so there is exactly one batch. OrderBy
        // puts a's event first (false sorts before true), so the batch order is not assumed.
        Assert.Equal([new OrderPaid(a.Id), new OrderPaid(b.Id)], dispatcher.Batches.Single().OrderBy(e => e == new OrderPaid(b.Id)));
        Assert.Empty(a.DomainEvents);

        var duplicate = NewOrder("a");
        duplicate.Raise(new OrderPaid(duplicate.Id));
        context.Add(duplicate);
        // A new order with the same code "a" is expected to fail on save. The dispatcher must then
        // still hold only the first batch.
        Assert.Throws<DbUpdateException>(() => ((DbContext)context).SaveChanges());
        Assert.Single(dispatcher.Batches);
    }

    [Fact]
    public async Task Unit_of_work_saves_and_resets_the_change_tracker()
    {
        await using var db = await TestDb.Create();
        await using var scope = db.Scope();
        var unitOfWork = db.Get<IBaseDbContext>(scope);
        var context = db.Get<ShopDbContext>(scope);
        var order = NewOrder("a");
        context.Add(order);

        // Both saves report one affected row.
        Assert.Equal(1, await unitOfWork.SaveChanges());
        order.Name = "b";
        Assert.Equal(1, await unitOfWork.SaveChangesWithResetChangeTracker());
        // Empty tracker on the directly resolved context shows that IBaseDbContext in the scope is
        // that same instance.
        Assert.Empty(context.ChangeTracker.Entries());
        Assert.Equal("b", (await context.Orders.SingleAsync()).Name);
    }

    [Fact]
    public async Task ApplyMigrations_applies_and_records_the_migration_once()
    {
        // No EnsureCreated, so only the migration builds tables. The pending-model warning is
        // silenced because the migration does not match the model.
        await using var db = await TestDb.Create(createSchema: false, configureContext: (_, builder) =>
            builder.ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning)));

        // The second run finds the migration in the history table and must apply nothing.
        for (var run = 0; run < 2; run++)
        {
            await using var scope = db.Scope();
            await scope.ServiceProvider.ApplyMigrations<ShopDbContext>(default);
        }

        await using var check = db.Scope();
        var context = db.Get<ShopDbContext>(check);
        Assert.Equal(["20261214000000_Notes"], await context.Database
            .SqlQuery<string>($"SELECT \"MigrationId\" AS \"Value\" FROM \"Shop\".\"__EFMigrationsHistory\"").ToArrayAsync());
        Assert.Equal(0, await context.Database.SqlQuery<int>($"SELECT count(*)::int AS \"Value\" FROM \"Shop\".\"Notes\"").SingleAsync());
    }

    [Fact]
    public async Task ExecuteNotify_reaches_a_listener_with_the_payload()
    {
        // Under a quoted LISTEN the channel name keeps its apostrophe and case.
        await using var db = await TestDb.Create(createSchema: false);
        await using var listener = new NpgsqlConnection(db.ConnectionString);
        await listener.OpenAsync();
        var received = new List<(string Channel, string Payload)>();
        listener.Notification += (_, e) => received.Add((e.Channel, e.Payload));
        await using (var listen = new NpgsqlCommand("LISTEN \"Order's\"", listener))
            await listen.ExecuteNonQueryAsync();
        await using var scope = db.Scope();
        var context = db.Get<ShopDbContext>(scope);

        await context.ExecuteNotify("Order's", "{\"who\":\"O'Brien\"}");
        // WaitAsync returns true once a notification arrives within ten seconds.
        Assert.True(await listener.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal([("Order's", "{\"who\":\"O'Brien\"}")], received);
        // A channel of only whitespace is rejected before any SQL is sent.
        await Assert.ThrowsAsync<ArgumentException>(() => context.ExecuteNotify(" ", "x"));
    }
}
