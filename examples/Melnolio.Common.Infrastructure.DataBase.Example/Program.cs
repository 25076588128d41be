// A short example of the library used as a service would use it: one tenanted entity, its
// context and repository, the schema created, then a few calls through the repository.
using Melnolio.Common.Domain.DataBase.Repositories;
using Melnolio.Common.Infrastructure.DataBase;
using Melnolio.Common.Infrastructure.DataBase.Repositories;
using Melnolio.Common.Primitives.Entity;
using Melnolio.Common.Primitives.Entity.Tenant;
using Melnolio.Common.Primitives.Pagination;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

// Configuration comes only from environment variables, so the variable
// ConnectionStrings__DbContext is what GetConnectionString("DbContext") reads.
var configuration = new ConfigurationBuilder().AddEnvironmentVariables().Build();
if (string.IsNullOrWhiteSpace(configuration.GetConnectionString("DbContext")))
{
    Console.Error.WriteLine("Set ConnectionStrings__DbContext to a PostgreSQL connection string (scripts/dev.sh example does).");
    // Exit codes: 2 for a missing connection string, 1 for an unreachable server, 0 for a run that
    // completes.
    return 2;
}

var services = new ServiceCollection();
services.AddApplicationDbContext<CatalogDbContext>(configuration);
services.AddDbRepository<IProductRepository, ProductRepository, CatalogDbContext, Product>();
await using var provider = services.BuildServiceProvider();
// The context and the repository are both resolved from this one scope, and they are disposed with
// it when the program ends.
await using var scope = provider.CreateAsyncScope();
var context = scope.ServiceProvider.GetRequiredService<CatalogDbContext>();
var products = scope.ServiceProvider.GetRequiredService<IProductRepository>();

try
{
    // The example's own schema, made anew on each run.
    await context.Database.ExecuteSqlRawAsync("DROP SCHEMA IF EXISTS \"Catalog\" CASCADE");
}
catch (NpgsqlException e) when (e is not PostgresException)
{
    // The filter catches only NpgsqlException that is not a PostgresException. A connection or
    // network failure lands here. An error reported by the server itself is not caught and ends
    // the run.
    Console.Error.WriteLine($"PostgreSQL can't be reached ({context.Database.GetDbConnection().DataSource}): {e.Message}");
    return 1;
}

// This creates the model's tables. It runs after the drop, so every run starts with an empty
// Catalog table set.
await context.GetService<IRelationalDatabaseCreator>().CreateTablesAsync();

// Every product is written under this one fixed tenant.
var tenantId = Guid.Parse("6f1c1d1e-0000-4000-8000-000000000001");
Product New(string code, string name) => new() { TenantId = tenantId, Code = code, Name = name };

foreach (var (code, name) in new[] { ("tea", "Green tea"), ("coffee", "Coffee beans") })
{
    // Each row is looked up by Code. When no row matches, the factory builds a new one. When a row
    // is found, the action sets its Name. On the freshly created schema neither code exists yet,
    // so both rows are created.
    var (product, status) = await products.Upsert(p => p.Code == code, () => New(code, name), p => p.Name = name);
    Console.WriteLine($"Upsert {product.Code}: {status}");
}

// "tea" already exists, so the factory is not used. The name stays "Green tea" and created is
// false.
var (existing, created) = await products.AddOrGet(p => p.Code == "tea", () => New("tea", "Another tea"), default);
Console.WriteLine($"AddOrGet {existing.Code}: {existing.Name}, created {created}");

// PagingQuery(0, 1) skips 0 rows and takes 1. Ordered by Code, the page holds "coffee", and
// TotalCount is 2.
var page = await products.Filter(new PagingQuery(0, 1), q => q, q => q.OrderBy(p => p.Code), default);
Console.WriteLine($"Filter page: {string.Join(", ", page.Items.Select(p => p.Code))} of {page.TotalCount}");

// A limit of 5 covers both rows. The cursor is printed as "none" when NextCursor is the default
// Guid.
var keyset = await products.GetAllByQueryAsMaterialized(new KeySetPaginationQuery<Guid> { Limit = 5 });
Console.WriteLine($"Keyset page: {keyset.Items.Count} rows, next cursor {(keyset.Pagination.NextCursor == default ? "none" : keyset.Pagination.NextCursor)}");

// existing.Id is the id of the stored "tea" row, so this deletes a row that is known to be
// present.
Console.WriteLine($"Delete tea: {await products.Delete(existing.Id, default)}");
return 0;

/// <summary>
/// Id is filled with a new Guid at construction. The entity therefore has its key before the first
/// save, and AddOrGet and Upsert never need the database to generate one.
/// </summary>
public class Product : IAbstractEntity<Guid>, ITenantedEntity, ICodableEntity, IHasNameEntity
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}

public class CatalogDbContext(DbContextOptions<CatalogDbContext> options) : BaseDbContext<CatalogDbContext>(options)
{
    protected override void OnDbContextModelCreating(ModelBuilder modelBuilder) => modelBuilder.Entity<Product>();
}

/// <summary>
/// Filter, GetAllByQueryAsMaterialized and Delete are implemented by DbRepository.
/// ProductRepository adds no members of its own.
/// </summary>
public interface IProductRepository : IDbRepository<Guid, Product>
{
    ValueTask<PagingResult<Product>> Filter(
        PagingQuery paging,
        Func<IQueryable<Product>, IQueryable<Product>> buildQuery,
        Func<IQueryable<Product>, IOrderedQueryable<Product>> orderBy,
        CancellationToken cancellationToken);

    Task<MaterializedPaginationResult<Guid, Product>> GetAllByQueryAsMaterialized(
        KeySetPaginationQuery<Guid> query,
        CancellationToken cancellationToken = default);

    ValueTask<bool> Delete(Guid key, CancellationToken cancellationToken);
}

public class ProductRepository(DbRepositoryConstructor<CatalogDbContext, Product> constructor)
    : DbRepository<CatalogDbContext, Guid, Product>(constructor), IProductRepository;
