/*
 * Builds the shop model and compares it with the library's conventions: default schema,
 * extensions, converters, concurrency tokens, computed columns, indexes and keys. It then saves a
 * customer to show that the schema really exists on PostgreSQL. The Indexes helper reduces each
 * index to a sortable string, so a comparison can cover a whole entity's indexes at once.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Npgsql;

namespace Melnolio.Common.Infrastructure.DataBase.Tests;

public class ModelConventionsTests
{
    /// <summary>
    /// Each index becomes its comma-joined property names, optionally followed by " unique", "
    /// where &lt;filter&gt;" and " using &lt;method&gt;". The list is sorted, so declaration order
    /// does not matter.
    /// </summary>
    private static string[] Indexes(IModel model, Type type)
        => model.FindEntityType(type)!.GetIndexes()
            .Select(i => string.Join(",", i.Properties.Select(p => p.Name))
                         + (i.IsUnique ? " unique" : "")
                         + (i.GetFilter() is { } filter ? " where " + filter : "")
                         + (i.GetMethod() is { } method ? " using " + method : ""))
            .Order()
            .ToArray();

    [Fact]
    public async Task Model_follows_the_conventions_and_the_schema_is_created_on_PostgreSQL()
    {
        await using var db = await TestDb.Create();
        await using var scope = db.Scope();
        var context = db.Get<ShopDbContext>(scope);
        // The design-time model is read because it keeps annotations such as extensions and index
        // filters, which the runtime model may drop.
        var model = context.GetService<IDesignTimeModel>().Model;

        Assert.Equal("Shop", model.GetDefaultSchema());
        Assert.Equal(["citext", "pgcrypto", "uuid-ossp"],
            model.GetPostgresExtensions().Select(e => e.Name).Order());

        var order = model.FindEntityType(typeof(Order))!;
        // State is stored as a string.
        Assert.Equal(typeof(string), order.FindProperty(nameof(Order.State))!.GetProviderClrType());
        // Version starts at 1 and serves as the concurrency token.
        Assert.Equal(1, order.FindProperty(nameof(Order.Version))!.GetDefaultValue());
        Assert.True(order.FindProperty(nameof(Order.Version))!.IsConcurrencyToken);
        // Code unique per tenant and a TenantId-led name index: no lone TenantId index.
        Assert.Equal(["TenantId,Code unique", "TenantId,Name"], Indexes(model, typeof(Order)));

        var customer = model.FindEntityType(typeof(Customer))!;
        // RowVersion maps to the system column xmin.
        Assert.Equal("xmin", customer.FindProperty(nameof(Customer.RowVersion))!.GetColumnName());
        Assert.True(customer.FindProperty(nameof(Customer.RowVersion))!.IsConcurrencyToken);
        Assert.Contains("to_tsvector", customer.FindProperty(nameof(Customer.NameVector))!.GetComputedColumnSql());
        // The owned Person's computed vector refers to its flattened column Person_LastName.
        Assert.Contains("\"Person_LastName\"", customer.FindProperty("Person_FullNameVector")!.GetComputedColumnSql());
        Assert.Equal(
            [
                "ExternalIdSource,ExternalId unique where \"ExternalId\" IS NOT NULL AND \"ExternalIdSource\" IS NOT NULL",
                "NameVector using GIN",
                "Person_FullNameVector using GIN",
                "Status",
            ],
            Indexes(model, typeof(Customer)));
        Assert.True(model.FindEntityType(typeof(Customer))!.FindNavigation(nameof(Customer.Age))!.TargetEntityType.IsOwned());

        // Tenanted only through IBaseTenantedEntity<Guid>, with no TenantId-led index of its own.
        Assert.Contains("TenantId", Indexes(model, typeof(Bin)));
        // Tag has a TenantId-led name index and no separate TenantId index.
        Assert.Equal(["TenantId,Name"], Indexes(model, typeof(Tag)));
        Assert.Equal(["TenantId", "Id"], model.FindEntityType(typeof(Warehouse))!.FindPrimaryKey()!.Properties.Select(p => p.Name));
        Assert.Equal(["Id"], model.FindEntityType(typeof(Tag))!.FindPrimaryKey()!.Properties.Select(p => p.Name));

        // The schema exists on the server with the generated columns.
        context.Customers.Add(new Customer { Name = "Иван Петров", Person = { LastName = "Петров" } });
        await context.SaveChangesAsync();
        // The name is stored in Cyrillic, and the "russian" text-search configuration finds it
        // from the lowercase first name.
        var found = await context.Customers.Where(c => c.NameVector.Matches(EF.Functions.PlainToTsQuery("russian", "иван"))).SingleAsync();
        // This is the first customer in a new database, so its generated Id is 1.
        Assert.Equal(1, found.Id);
        // After the save, xmin is read back as a value other than zero.
        Assert.NotEqual(0u, found.RowVersion);
        await using var connection = new NpgsqlConnection(db.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(
            "SELECT count(*) FROM pg_indexes WHERE schemaname = 'Shop' AND indexdef LIKE '%USING gin%'", connection);
        // Counts the GIN indexes created in the Shop schema on the server. There are two, one for
        // each vector column.
        Assert.Equal(2L, await command.ExecuteScalarAsync());
    }
}
