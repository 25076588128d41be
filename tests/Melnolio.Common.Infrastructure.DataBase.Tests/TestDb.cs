/*
 * Gives each test a new PostgreSQL database named test_ plus a GUID, on the server named by an
 * environment variable. It registers ShopDbContext and both repositories the way a service would,
 * and can create the schema from the model. Dispose drops the database again. It also builds a
 * ShopDbContext on a SQLite connection and turns name/value pairs into a ConnectionStrings
 * configuration.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Melnolio.Common.Infrastructure.DataBase.Tests;

/// <summary>
/// A database of its own on the local server, with the services a service would register.
/// </summary>
public sealed class TestDb : IAsyncDisposable
{
    /// <summary>
    /// Read on every access. It throws when the variable is unset, so a test fails before touching
    /// any database.
    /// </summary>
    public static string Server => Environment.GetEnvironmentVariable("ConnectionStrings__DbContext")
        ?? throw new InvalidOperationException("Set ConnectionStrings__DbContext (scripts/dev.sh does).");

    private readonly string _name;
    public string ConnectionString { get; }
    public ServiceProvider Services { get; }

    private TestDb(string name, string connectionString, ServiceProvider services)
        => (_name, ConnectionString, Services) = (name, connectionString, services);

    public static async Task<TestDb> Create(
        Action<IServiceCollection>? configure = null,
        bool createSchema = true,
        Action<IServiceProvider, DbContextOptionsBuilder>? configureContext = null)
    {
        // The "N" format gives 32 hex digits with no dashes. A fresh name per test keeps parallel
        // tests from sharing rows.
        var name = "test_" + Guid.NewGuid().ToString("N");
        await Execute(Server, $"CREATE DATABASE \"{name}\"");
        // Same server and credentials, with only the database swapped.
        var connectionString = new NpgsqlConnectionStringBuilder(Server) { Database = name }.ConnectionString;

        var services = new ServiceCollection().AddLogging();
        // The connection string reaches the context through configuration under
        // ConnectionStrings:DbContext.
        services.AddApplicationDbContext<ShopDbContext>(Configuration(("DbContext", connectionString)), (sp, builder) =>
        {
            // The warning filter goes on first, so a test's configureContext can still add its own
            // settings after it.
            IgnoreManyProviders(builder);
            configureContext?.Invoke(sp, builder);
        });
        services.AddDbRepository<IOrderRepository, OrderRepository, ShopDbContext, Order>();
        services.AddDbRepository<ICustomerRepository, CustomerRepository, ShopDbContext, Customer>();
        // Runs after the default registrations, so a test can add services or override them.
        configure?.Invoke(services);

        var db = new TestDb(name, connectionString, services.BuildServiceProvider());
        // Tests that build their schema by migration, or need no tables, pass false.
        if (createSchema)
        {
            await using var scope = db.Services.CreateAsyncScope();
            await scope.ServiceProvider.GetRequiredService<ShopDbContext>().Database.EnsureCreatedAsync();
        }

        return db;
    }

    /// <summary>
    /// Each test's own data source or SQLite database gives EF one more internal service provider.
    /// </summary>
    public static DbContextOptionsBuilder IgnoreManyProviders(DbContextOptionsBuilder builder)
        => builder.ConfigureWarnings(w => w.Ignore(CoreEventId.ManyServiceProvidersCreatedWarning));

    /// <summary>
    /// Built without DI. The caller owns the connection and keeps it open.
    /// </summary>
    public static ShopDbContext Sqlite(SqliteConnection connection)
        => new((DbContextOptions<ShopDbContext>)IgnoreManyProviders(new DbContextOptionsBuilder<ShopDbContext>().UseSqlite(connection)).Options);

    /// <summary>
    /// Each pair becomes the key "ConnectionStrings:" + Name.
    /// </summary>
    public static IConfiguration Configuration(params (string Name, string Value)[] connectionStrings)
        => new ConfigurationBuilder()
            .AddInMemoryCollection(connectionStrings.Select(c =>
                new KeyValuePair<string, string?>("ConnectionStrings:" + c.Name, c.Value)))
            .Build();

    public AsyncServiceScope Scope() => Services.CreateAsyncScope();

    /// <summary>
    /// Throws if T is not registered.
    /// </summary>
    public T Get<T>(AsyncServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// The order repository of a new scope, as the concrete class.
    /// </summary>
    public (AsyncServiceScope Scope, OrderRepository Orders) Orders()
    {
        // The caller must dispose the returned scope.
        var scope = Scope();
        return (scope, (OrderRepository)Get<IOrderRepository>(scope));
    }

    public static async Task Execute(string connectionString, string sql)
    {
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        // Runs after the services, and so the contexts, are disposed. FORCE ends sessions still
        // connected, such as pooled connections, that would otherwise block the drop.
        await Execute(Server, $"DROP DATABASE IF EXISTS \"{_name}\" WITH (FORCE)");
    }
}
