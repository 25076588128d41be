/*
 * Test entities, context and repositories shared by all tests. Order covers tenanting, codes,
 * versions and domain events. Customer carries PostgreSQL-specific types that the SQLite tests
 * check. Warehouse, Bin and Tag cover tenant-composite and nullable-tenant keys. ShopDbContext
 * adds the extra mappings on top of its base context. The two repositories only fix the generic
 * base to concrete types.
 */
using Melnolio.Common.Domain;
using Melnolio.Common.Domain.DataBase.Repositories;
using Melnolio.Common.Infrastructure.DataBase.Extensions;
using Melnolio.Common.Infrastructure.DataBase.Primitives;
using Melnolio.Common.Infrastructure.DataBase.Repositories;
using Melnolio.Common.Primitives.Entity;
using Melnolio.Common.Primitives.Entity.Tenant;
using Melnolio.Common.Primitives.Ranges;
using Microsoft.EntityFrameworkCore;
using NpgsqlTypes;

namespace Melnolio.Common.Infrastructure.DataBase.Tests;

// Test entities, context and repositories shared by all tests.

public enum OrderState { Draft, Paid }

public record OrderPaid(Guid OrderId) : IDomainEvent;

/// <summary>
/// Events stay in memory until ClearDomainEvents. The dispatch test expects the list to be empty
/// after a save.
/// </summary>
public class Order : IAbstractEntity<Guid>, ITenantedEntity, ICodableEntity, IHasNameEntity, IHasVersionEntity, IHasDomainEvents
{
    private readonly List<IDomainEvent> _events = [];
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public int Version { get; set; }
    public OrderState State { get; set; }
    public decimal Amount { get; set; }
    public DateTime? DueAt { get; set; }
    public IReadOnlyCollection<IDomainEvent> DomainEvents => _events;
    public void Raise(IDomainEvent domainEvent) => _events.Add(domainEvent);
    public void ClearDomainEvents() => _events.Clear();
}

public enum CustomerStatus { Active, Blocked }

/// <summary>
/// Has no tenant column, so tenant filtering leaves its rows visible to every tenant. RowVersion is
/// the optimistic-concurrency token.
/// </summary>
public class Customer : IAbstractEntity<int>, IEntityWithStatus<CustomerStatus>, IHasNameVectorEntity, IHasExternalIdAndSourceEntity, IHasOptimisticBlockEntity
{
    public int Id { get; set; }
    public CustomerStatus Status { get; set; }
    public string Name { get; set; } = "";
    public NpgsqlTsVector NameVector { get; set; } = null!;
    public string? ExternalId { get; set; }
    public string? ExternalIdSource { get; set; }
    public uint RowVersion { get; set; }
    public FullNameValueDbObject Person { get; set; } = new();
    public Range<int> Age { get; set; } = new();
    /// <summary>
    /// Starts as a three-point polygon, so a new customer has a usable polygon value.
    /// </summary>
    public NpgsqlPolygon Area { get; set; } = new(new NpgsqlPoint(0, 0), new NpgsqlPoint(1, 0), new NpgsqlPoint(0, 1));
    public NpgsqlPoint Location { get; set; }
    public decimal Balance { get; set; }
    public decimal[] Scores { get; set; } = [];
    public List<decimal?> Weights { get; set; } = [];
    public DateTimeOffset Seen { get; set; }
    public DateTimeOffset? LastSeen { get; set; }
    public List<string> Tags { get; set; } = [];
}

public class Warehouse : IAbstractEntity<Guid>, ITenantedEntity
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public List<Bin> Bins { get; set; } = [];
}

/// <summary>
/// Tenanted through IBaseTenantedEntity&lt;Guid&gt; alone.
/// </summary>
public class Bin : IAbstractEntity<Guid>, IBaseTenantedEntity<Guid>
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid WarehouseId { get; set; }
    public Warehouse? Warehouse { get; set; }
}

/// <summary>
/// TenantId may be null and the key is a long, covering the nullable-tenanted key helper.
/// </summary>
public class Tag : IAbstractEntity<long>, INullableTenantedEntity, IHasNameEntity
{
    public long Id { get; set; }
    public Guid? TenantId { get; set; }
    public string Name { get; set; } = "";
}

public class ShopDbContext(DbContextOptions<ShopDbContext> options) : BaseDbContext<ShopDbContext>(options)
{
    public DbSet<Order> Orders => Set<Order>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Bin> Bins => Set<Bin>();
    public DbSet<Tag> Tags => Set<Tag>();

    /// <summary>
    /// Tags are stored as jsonb through JsonbConverter. Bin's key and its foreign key to Warehouse
    /// both include TenantId as well as the id columns.
    /// </summary>
    protected override void OnDbContextModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Customer>().Property(c => c.Tags).HasColumnType("jsonb").HasConversion(new JsonbConverter<List<string>>());
        modelBuilder.HasTenantedPrimaryKey<Guid, Warehouse>();
        modelBuilder.Entity<Bin>().HasKey(b => new { b.TenantId, b.Id });
        modelBuilder.Entity<Bin>().HasOne(b => b.Warehouse).WithMany(w => w.Bins)
            .HasForeignKey(b => new { b.TenantId, b.WarehouseId });
        modelBuilder.HasNullableTenantedPrimaryKey<long, Tag>();
    }
}

public interface IOrderRepository : IDbRepository<Guid, Order>;

/// <summary>
/// Adds no members. Tests cast to this class to reach the DbRepository methods directly.
/// </summary>
public class OrderRepository(DbRepositoryConstructor<ShopDbContext, Order> constructor)
    : DbRepository<ShopDbContext, Guid, Order>(constructor), IOrderRepository;

public interface ICustomerRepository : IDbRepository<int, Customer>;

public class CustomerRepository(DbRepositoryConstructor<ShopDbContext, Customer> constructor)
    : DbRepository<ShopDbContext, int, Customer>(constructor), ICustomerRepository;
