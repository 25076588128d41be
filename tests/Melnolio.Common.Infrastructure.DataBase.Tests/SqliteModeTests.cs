/*
 * Runs the same ShopDbContext on in-memory SQLite. It checks how the model changes there: tsvector
 * columns dropped, other column types, defaults and single-column keys. It then round-trips a row
 * through a second context on the same open connection. The connection must stay open between the
 * two contexts, because an in-memory SQLite database lives only as long as its connection.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using NpgsqlTypes;

namespace Melnolio.Common.Infrastructure.DataBase.Tests;

public class SqliteModeTests
{
    [Fact]
    public async Task Same_context_runs_on_SQLite_and_a_row_round_trips()
    {
        await using var connection = new SqliteConnection("Data Source=:memory:");
        await connection.OpenAsync();
        await using (var context = TestDb.Sqlite(connection))
        {
            var model = context.Model;
            var customer = model.FindEntityType(typeof(Customer))!;
            // Full-text vector properties, including the one on the owned Person value, are left
            // out of the model under SQLite.
            Assert.Null(customer.FindProperty(nameof(Customer.NameVector)));
            Assert.Null(customer.FindProperty("Person_FullNameVector"));
            Assert.Equal("text", customer.FindProperty(nameof(Customer.Area))!.GetColumnType());
            Assert.Equal("TEXT", customer.FindProperty(nameof(Customer.Tags))!.GetColumnType());
            Assert.Equal("REAL", customer.FindProperty(nameof(Customer.Balance))!.GetColumnType());
            // RowVersion gets a default of 0. It reads back as 0, since nothing bumps it here.
            Assert.Equal(0u, customer.FindProperty(nameof(Customer.RowVersion))!.GetDefaultValue());
            // The tenant-composite keys of Warehouse and Bin are expected to shrink to their
            // single Id columns here.
            Assert.Equal(["Id"], model.FindEntityType(typeof(Warehouse))!.FindPrimaryKey()!.Properties.Select(p => p.Name));
            Assert.Equal(["WarehouseId"], model.FindEntityType(typeof(Bin))!.GetForeignKeys().Single().Properties.Select(p => p.Name));

            await context.Database.EnsureCreatedAsync();
            var tenantId = Guid.NewGuid();
            context.Add(new Warehouse { TenantId = tenantId, Bins = [new Bin { TenantId = tenantId }] });
            context.Add(new Customer
            {
                Name = "Ann",
                Area = new NpgsqlPolygon(new NpgsqlPoint(1, 2), new NpgsqlPoint(3, 4), new NpgsqlPoint(5, 6)),
                Location = new NpgsqlPoint(7.5, -8),
                Balance = 12.5m,
                Scores = [1.23456m, 2],
                Weights = [null, 3.5m],
                Seen = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.FromHours(3)),
                LastSeen = null,
                Tags = ["a", "b"],
            });
            await context.SaveChangesAsync();
        }

        // A new context has an empty tracker, so every value below is read back from the database.
        await using (var context = TestDb.Sqlite(connection))
        {
            var customer = await context.Customers.SingleAsync();
            Assert.Equal([new NpgsqlPoint(1, 2), new NpgsqlPoint(3, 4), new NpgsqlPoint(5, 6)], customer.Area);
            Assert.Equal(new NpgsqlPoint(7.5, -8), customer.Location);
            Assert.Equal(12.5m, customer.Balance);
            // Decimals come back rounded to four places: 1.23456 becomes 1.2346.
            Assert.Equal([1.2346m, 2m], customer.Scores);
            Assert.Equal([null, 3.5m], customer.Weights);
            // Offsets are stored as UTC: 03:04:05 at +03:00 reads back as 00:04:05 at +00:00.
            Assert.Equal(new DateTimeOffset(2026, 1, 2, 0, 4, 5, TimeSpan.Zero), customer.Seen);
            Assert.Null(customer.LastSeen);
            Assert.Equal(["a", "b"], customer.Tags);
            Assert.Equal(0u, customer.RowVersion);
            var bin = await context.Bins.Include(b => b.Warehouse).SingleAsync();
            Assert.Equal(bin.WarehouseId, bin.Warehouse!.Id);
        }
    }
}
