/*
 * Sets up the shared Entity Framework Core model rules for PostgreSQL-backed contexts. The
 * non-generic base stores enums as strings, registers PostgreSQL extensions, and applies entity
 * configurations from this assembly and from the derived context's assembly. The generic base
 * locks model building into a fixed sequence: default schema from the context name, the derived
 * context's own setup, owned value types, convention indexes chosen by entity marker interfaces,
 * full-name search vectors, and finally rewrites for non-Npgsql providers. The index helpers share
 * a by-ref flag so that a bare TenantId index is added only when no TenantId-led index was
 * created. On other providers, xmin-style row versions become plain defaults, and (TenantId, Id)
 * keys and foreign keys collapse to Id.
 */
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using NpgsqlTypes;
using Melnolio.Common.Application.DataBase;
using Melnolio.Common.Infrastructure.DataBase.Extensions;
using Melnolio.Common.Infrastructure.DataBase.Primitives;
using Melnolio.Common.Primitives.Entity;
using Melnolio.Common.Primitives.Entity.Tenant;
using Melnolio.Common.Primitives.Ranges;
using Melnolio.Common.Primitives.Traces;
using Melnolio.Common.Reflection;

namespace Melnolio.Common.Infrastructure.DataBase;

public abstract class BaseDbContext(DbContextOptions options) : DbContext(options), IBaseDbContext
{
    /// <summary>
    /// Same value as EF Core's default migrations history table name, exposed as a constant.
    /// </summary>
    public const string MigrationsHistoryTable = "__EFMigrationsHistory";

    /// <summary>
    /// Read from the options, not from GetType(); for DbContextOptions&lt;TDbContext&gt; this is
    /// typeof(TDbContext).
    /// </summary>
    protected Type DbContextType { get; } = options.ContextType;
    protected string DbContextTypeName { get; } = options.ContextType.Name;

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        base.ConfigureConventions(configurationBuilder);
        
        // Properties<Enum> matches every enum-typed property, so enums are stored as their member
        // names. Renaming an enum member therefore makes existing rows unreadable.
        configurationBuilder.Properties<Enum>().HaveConversion<string>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // These are model annotations; Npgsql migrations turn them into CREATE EXTENSION IF NOT
        // EXISTS statements.
        modelBuilder.HasPostgresExtension("uuid-ossp");
        modelBuilder.HasPostgresExtension("pgcrypto");
        modelBuilder.HasPostgresExtension("citext");

        // The shared assembly is applied first and the derived context's assembly second, so a
        // derived configuration for the same property overrides the shared one.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(BaseDbContext).Assembly);
        modelBuilder.ApplyConfigurationsFromAssembly(GetType().Assembly);
    }

    /// <summary>
    /// GetConnectionStringForDbContext uses this bare type name as the connection-string key.
    /// </summary>
    internal static string GetDbContextName<TDbContext>() where TDbContext : DbContext
    {
        return typeof(TDbContext).Name;
    }

    internal static string GetDbContextScheme<TDbContext>() where TDbContext : DbContext
    {
        // Every "DbContext" substring is removed, so "OrdersDbContext" gives schema "Orders". A
        // name without the substring is returned unchanged.
        return typeof(TDbContext).Name.Replace("DbContext", string.Empty);
    }

    /// <summary>
    /// A call with no arguments binds to the synchronous DbContext.SaveChanges(), because C#
    /// prefers the overload that needs no default parameters. Passing a token, or calling through
    /// IBaseDbContext, reaches this async wrapper.
    /// </summary>
    public Task<int> SaveChanges(CancellationToken cancellationToken = default)
    {
        return SaveChangesAsync(cancellationToken);
    }

    public async Task<int> SaveChangesWithResetChangeTracker(CancellationToken cancellationToken = default)
    {
        // If saving throws, Clear is skipped and the tracker keeps its pending changes.
        var result = await SaveChangesAsync(cancellationToken);
        // Clear detaches every tracked entity, so later queries materialize fresh instances
        // instead of reusing tracked ones.
        ChangeTracker.Clear();
        return result;
    }
}

/// <summary>
/// TDbContext is the concrete context type, so schema naming is computed per context.
/// </summary>
public abstract class BaseDbContext<TDbContext>(DbContextOptions<TDbContext> options)
    : BaseDbContext(options) where TDbContext : BaseDbContext
{
    /// <summary>
    /// Static on a generic class, so each closed context type computes its own schema once.
    /// </summary>
    protected static string SchemeName { get; } = GetDbContextScheme<TDbContext>();

    /// <summary>
    /// Sealed so the order below cannot change; derived contexts add their mappings in
    /// OnDbContextModelCreating. The convention passes come after that hook so GetEntityTypes
    /// already includes the derived context's entities. The SQLite rewrites run last so they see
    /// every key and foreign key the earlier passes created.
    /// </summary>
    protected sealed override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        modelBuilder.HasDefaultSchema(SchemeName);

        OnDbContextModelCreating(modelBuilder);

        ConfigureOwnedTypes(modelBuilder);
        ConfigureEntityIndexes(modelBuilder);
        ConfigureFullNameFtsIndexes(modelBuilder);
        ConfigureSqliteCompatibility(modelBuilder);
    }

    /// <summary>
    /// Runs after the default schema is set, so explicit ToTable schemas here override it.
    /// </summary>
    protected abstract void OnDbContextModelCreating(ModelBuilder modelBuilder);

    /// <summary>
    /// EF Core cannot mark an open generic as owned, so each closed SyncProperty&lt;T&gt; is listed
    /// separately. A value type missing from this list is not configured as owned here.
    /// </summary>
    protected virtual void ConfigureSyncPropertyValueObjectOwnedTypes(ModelBuilder modelBuilder)
    {
        modelBuilder.Owned<SyncProperty<string>>();
        modelBuilder.Owned<SyncProperty<byte>>();
        modelBuilder.Owned<SyncProperty<byte?>>();
        modelBuilder.Owned<SyncProperty<short>>();
        modelBuilder.Owned<SyncProperty<short?>>();
        modelBuilder.Owned<SyncProperty<int>>();
        modelBuilder.Owned<SyncProperty<int?>>();
        modelBuilder.Owned<SyncProperty<long>>();
        modelBuilder.Owned<SyncProperty<long?>>();
        modelBuilder.Owned<SyncProperty<decimal>>();
        modelBuilder.Owned<SyncProperty<decimal?>>();
        modelBuilder.Owned<SyncProperty<DateTime>>();
        modelBuilder.Owned<SyncProperty<DateTime?>>();
        modelBuilder.Owned<SyncProperty<DateTimeOffset>>();
        modelBuilder.Owned<SyncProperty<DateTimeOffset?>>();
        modelBuilder.Owned<SyncProperty<TimeSpan>>();
        modelBuilder.Owned<SyncProperty<TimeSpan?>>();
        modelBuilder.Owned<SyncProperty<bool>>();
        modelBuilder.Owned<SyncProperty<bool?>>();
    }

    /// <summary>
    /// Owned types map into their owner's table with columns named Property_Member.
    /// ConfigureFullNameFtsForProperty relies on this naming.
    /// </summary>
    protected virtual void ConfigureOwnedTypes(ModelBuilder modelBuilder)
    {
        ConfigureSyncPropertyValueObjectOwnedTypes(modelBuilder);

        modelBuilder.Owned<NullableRange<byte>>();
        modelBuilder.Owned<NullableRange<short>>();
        modelBuilder.Owned<NullableRange<int>>();
        modelBuilder.Owned<NullableRange<long>>();
        modelBuilder.Owned<NullableRange<float>>();
        modelBuilder.Owned<NullableRange<double>>();
        modelBuilder.Owned<NullableRange<decimal>>();
        modelBuilder.Owned<NullableRange<DateTime>>();
        modelBuilder.Owned<NullableRange<DateTimeOffset>>();
        
        modelBuilder.Owned<Range<byte>>();
        modelBuilder.Owned<Range<short>>();
        modelBuilder.Owned<Range<int>>();
        modelBuilder.Owned<Range<long>>();
        modelBuilder.Owned<Range<float>>();
        modelBuilder.Owned<Range<double>>();
        modelBuilder.Owned<Range<decimal>>();
        modelBuilder.Owned<Range<DateTime>>();
        modelBuilder.Owned<Range<DateTimeOffset>>();

        modelBuilder.Owned<FullNameValueDbObject>();
        modelBuilder.Owned<EncryptedFullName>();
        modelBuilder.Owned<FullName>();
        modelBuilder.Owned<ObjectLocation>();
        modelBuilder.Owned<YearQuarter>();

        modelBuilder.Owned<RequestTraceModel>();
        modelBuilder.Owned<UserInformation>();
        modelBuilder.Owned<NullableUserInformation>();

        modelBuilder.Owned<EncryptedHashedValue>();
        modelBuilder.Owned<SnapshotSource>();
    }

    /// <summary>
    /// Each entity type runs through every convention pass independently.
    /// </summary>
    protected virtual void ConfigureEntityIndexes(ModelBuilder modelBuilder)
    {
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            // Any pass that creates an index led by TenantId clears this flag. For example, a
            // tenanted entity with Code and Name gets (TenantId, Code) unique and (TenantId,
            // Name), and no separate TenantId index.
            var allowSingleTenantIdIndex = true;

            // Code
            ConfigureCodeIndex(entityType, modelBuilder, ref allowSingleTenantIdIndex);

            // Status
            ConfigureStatusIndex(entityType, modelBuilder, ref allowSingleTenantIdIndex);

            // Version
            ConfigureVersion(entityType, modelBuilder);

            // Optimistic Block
            ConfigureOptimisticBlock(entityType, modelBuilder);

            // External IDs
            ConfigureExternalIdIndexes(entityType, modelBuilder, ref allowSingleTenantIdIndex);

            // Names
            ConfigureNameIndexes(entityType, modelBuilder, ref allowSingleTenantIdIndex);

            // A tenanted entity with none of those indexes still gets a TenantId index. This
            // includes one whose only name index is the NameVector GIN index, since that branch
            // leaves the flag set.
            if (allowSingleTenantIdIndex && entityType.IsTenantedEntity())
            {
                modelBuilder.Entity(entityType.ClrType).HasIndex(nameof(ITenantedEntity.TenantId));
            }
        }
    }

    /// <summary>
    /// Walks the CLR properties of the type. FullNameValueDbObject properties get a search vector,
    /// and owned-type properties are descended into with an extended prefix. Vectors are always
    /// added to the root entity, because owned members live in its table.
    /// </summary>
    protected virtual void ConfigureFullNameFtsRecursive(
        IMutableEntityType entityType,
        Type clrType,
        ModelBuilder modelBuilder,
        string? prefix)
    {
        var properties = clrType.GetInstanceProperties().ToArray();

        foreach (var property in properties)
        {
            if (property.PropertyType == typeof(FullNameValueDbObject))
            {
                ConfigureFullNameFtsForProperty(entityType, property, modelBuilder, prefix);
            }
            else if (property.PropertyType.IsOwnedType(modelBuilder))
            {
                // Example: Customer.Contact of an owned type holding a FullNameValueDbObject
                // "Name" gives prefix "Contact", then columns "Contact_Name_FirstName" and so on.
                var newPrefix = prefix == null ? property.Name : prefix + "_" + property.Name;
                ConfigureFullNameFtsRecursive(entityType, property.PropertyType, modelBuilder, newPrefix);
            }
        }
    }

    protected virtual void ConfigureFullNameFtsIndexes(ModelBuilder modelBuilder)
    {
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            // Owned types are skipped as roots because they are reached through their owners'
            // properties, which puts their vectors on the owner's table.
            if (!entityType.IsOwned())
                ConfigureFullNameFtsRecursive(entityType, entityType.ClrType, modelBuilder, null);
        }
    }

    /// <summary>
    /// Database.IsNpgsql reflects the provider chosen in the options at model-building time. Any
    /// other provider, such as SQLite in tests, takes this branch.
    /// </summary>
    protected virtual void ConfigureSqliteCompatibility(ModelBuilder modelBuilder)
    {
        // Configure DbContext for SQLite compatibility (e.g., for functional tests)
        if (!Database.IsNpgsql())
        {
            // The converters go first; the row-version and key rewrites below then change only
            // metadata, not column types.
            modelBuilder.AddNpgsqlPolygonConverter();
            modelBuilder.AddNpgsqlPointConverter();
            modelBuilder.AddDecimalToDoubleConverter();
            modelBuilder.AddDateTimeOffsetToDateTimeConverter();
            modelBuilder.AddJsonbToTextConverter();

            // SQLite doesn't support xmin
            ConfigureSqliteRowVersion(modelBuilder);

            // SQLite uses single PK, not composite (TenantId, Id)
            RemoveCompositePrimaryKeys(modelBuilder);
        }
    }

    /// <summary>
    /// A Code column gets a unique index: per tenant for tenanted entities, otherwise across the
    /// whole table.
    /// </summary>
    protected virtual void ConfigureCodeIndex(
        IMutableEntityType entityType,
        ModelBuilder modelBuilder,
        ref bool shouldAddSingleTenantIdIndex)
    {
        if (!entityType.HasCode())
            return;

        if (entityType.IsTenantedEntity())
        {
            // Cleared because (TenantId, Code) can already serve TenantId-only lookups as its
            // leading column.
            shouldAddSingleTenantIdIndex = false;
            modelBuilder.Entity(entityType.ClrType)
                .HasIndex(nameof(ITenantedEntity.TenantId), nameof(ICodableEntity.Code)).IsUnique();
            return;
        }

        modelBuilder.Entity(entityType.ClrType)
            .HasIndex(nameof(ICodableEntity.Code)).IsUnique();
    }

    /// <summary>
    /// Same shape as the Code index but not unique, since many rows share a status.
    /// </summary>
    protected virtual void ConfigureStatusIndex(
        IMutableEntityType entityType,
        ModelBuilder modelBuilder,
        ref bool shouldAddSingleTenantIdIndex)
    {
        if (!entityType.HasStatus())
            return;

        if (entityType.IsTenantedEntity())
        {
            shouldAddSingleTenantIdIndex = false;
            modelBuilder.Entity(entityType.ClrType)
                .HasIndex(nameof(ITenantedEntity.TenantId), nameof(IConstantStatusEntity.Status));
            return;
        }

        modelBuilder.Entity(entityType.ClrType)
            .HasIndex(nameof(IConstantStatusEntity.Status));
    }

    protected virtual void ConfigureVersion(
        IMutableEntityType entityType,
        ModelBuilder modelBuilder)
    {
        if (!entityType.HasVersion())
            return;

        // As a concurrency token, Version is added to the WHERE clause of updates and deletes. A
        // mismatch makes SaveChanges throw DbUpdateConcurrencyException. The database default 1
        // applies when the value is not supplied on insert.
        modelBuilder.Entity(entityType.ClrType)
            .Property(nameof(IHasVersionEntity.Version))
            .HasDefaultValue(1)
            .IsConcurrencyToken();
    }

    protected virtual void ConfigureOptimisticBlock(
        IMutableEntityType entityType,
        ModelBuilder modelBuilder)
    {
        if (!entityType.HasOptimisticBlock())
            return;

        // With Npgsql, a uint property marked as row version maps to the xmin system column.
        // ConfigureSqliteRowVersion undoes this on other providers.
        modelBuilder.Entity(entityType.ClrType)
            .Property(nameof(IHasOptimisticBlockEntity.RowVersion))
            .IsRowVersion();
    }

    protected virtual void ConfigureExternalIdIndexes(
        IMutableEntityType entityType,
        ModelBuilder modelBuilder,
        ref bool shouldAddSingleTenantIdIndex)
    {
        // Check IHasExternalIdAndSourceEntity FIRST (more specific interface that extends IHasExternalIdEntity)
        // This ensures composite index (TenantId, ExternalIdSource, ExternalId) is used when both ExternalId and ExternalIdSource exist
        if (entityType.HasExternalIdAndSource())
        {
            // Example: in tenant T, a second row with source "A" and id "1" violates the index,
            // while "B"/"1" does not. The filter exempts rows where either value is NULL.
            if (entityType.IsTenantedEntity())
            {
                shouldAddSingleTenantIdIndex = false;

                // Composite index with filter for entities that have both ExternalId and ExternalIdSource
                modelBuilder.Entity(entityType.ClrType)
                    .HasIndex(nameof(ITenantedEntity.TenantId), nameof(IHasExternalIdAndSourceEntity.ExternalIdSource),
                        nameof(IHasExternalIdAndSourceEntity.ExternalId))
                    .IsUnique()
                    .HasFilter($"\"{nameof(IHasExternalIdAndSourceEntity.ExternalId)}\" IS NOT NULL AND \"{nameof(IHasExternalIdAndSourceEntity.ExternalIdSource)}\" IS NOT NULL");
                // Returning here keeps the ExternalId-only branch below from adding a second,
                // overlapping unique index.
                return;
            }

            // Composite index without TenantId for entities with both ExternalId and ExternalIdSource
            modelBuilder.Entity(entityType.ClrType)
                .HasIndex(nameof(IHasExternalIdAndSourceEntity.ExternalIdSource), nameof(IHasExternalIdAndSourceEntity.ExternalId))
                .IsUnique()
                .HasFilter($"\"{nameof(IHasExternalIdAndSourceEntity.ExternalId)}\" IS NOT NULL AND \"{nameof(IHasExternalIdAndSourceEntity.ExternalIdSource)}\" IS NOT NULL");
            // Without TenantId the source and id pair must be unique across all tenants or rows.
            return;
        }

        // Single index on ExternalId if has only external id (no ExternalIdSource)
        if (entityType.HasExternalId())
        {
            // Reached only when there is an ExternalId but no ExternalIdSource. Uniqueness then
            // holds per tenant, or globally for non-tenanted entities, and rows with NULL
            // ExternalId are left unconstrained.
            if (entityType.IsTenantedEntity())
            {
                shouldAddSingleTenantIdIndex = false;
                // TenantId-prefixed index for multi-tenant entities
                modelBuilder.Entity(entityType.ClrType)
                    .HasIndex(nameof(ITenantedEntity.TenantId), nameof(IHasExternalIdEntity.ExternalId))
                    .IsUnique()
                    .HasFilter($"\"{nameof(IHasExternalIdEntity.ExternalId)}\" IS NOT NULL");
            }
            else
            {
                // Simple index for non-multi-tenant entities
                modelBuilder.Entity(entityType.ClrType)
                    .HasIndex(nameof(IHasExternalIdEntity.ExternalId))
                    .IsUnique()
                    .HasFilter($"\"{nameof(IHasExternalIdEntity.ExternalId)}\" IS NOT NULL");
            }
        }
    }

    protected virtual void ConfigureNameIndexes(
        IMutableEntityType entityType,
        ModelBuilder modelBuilder,
        ref bool shouldAddSingleTenantIdIndex)
    {
        // Check IHasNameVectorEntity FIRST (more specific interface that extends IHasNameEntity)
        // This ensures FTS index is used instead of simple index when both Name and NameVector exist
        if (entityType.HasNameVector())
        {
            // Configure NameVector for PostgreSQL full-text search (FTS)
            modelBuilder.Entity(entityType.ClrType)
                .Property(nameof(IHasNameVectorEntity.NameVector))
                .HasComputedColumnSql(
                    $"to_tsvector('russian', \"{nameof(IHasNameVectorEntity.Name)}\")",
                    stored: true)
                .ValueGeneratedOnAddOrUpdate()
                .HasMaxLength(256);

            // Create FTS index for PostgreSQL
            modelBuilder.Entity(entityType.ClrType).HasIndex(nameof(IHasNameVectorEntity.NameVector)).
                HasMethod("GIN");
            // Returning skips the plain Name index and leaves the TenantId flag untouched.
            return;
        }

        // Name lookups get a non-unique index, led by TenantId for tenanted entities.
        if (entityType.HasName())
        {
            if (entityType.IsTenantedEntity())
            {
                shouldAddSingleTenantIdIndex = false;
                modelBuilder.Entity(entityType.ClrType)
                    .HasIndex(nameof(ITenantedEntity.TenantId), nameof(IHasNameEntity.Name));
            }
            else
            {
                modelBuilder.Entity(entityType.ClrType)
                    .HasIndex(nameof(IHasNameEntity.Name));
            }
        }
    }

    protected virtual void ConfigureFullNameFtsForProperty(
        IMutableEntityType entityType,
        PropertyInfo fullNameProperty,
        ModelBuilder modelBuilder,
        string? prefix)
    {
        // The column names below follow the owned-type convention Prefix_Property_Member. Example:
        // a root property FullName with no prefix gives FullName_FirstName, FullName_LastName and
        // FullName_MiddleName, plus FullName_FullNameVector.
        var entityConfig = modelBuilder.Entity(entityType.ClrType);
        var propertyPrefix = string.IsNullOrEmpty(prefix)
            ? fullNameProperty.Name
            : prefix + "_" + fullNameProperty.Name;

        var firstNameColumn = propertyPrefix + "_FirstName";
        var lastNameColumn = propertyPrefix + "_LastName";
        var middleNameColumn = propertyPrefix + "_MiddleName";

        var vectorColumn = propertyPrefix + "_FullNameVector";
        // coalesce turns a NULL part into an empty string; in PostgreSQL a NULL operand of ||
        // would make the whole vector NULL.
        var fullNameSql =
$@"to_tsvector(
    'russian',
    coalesce(""{firstNameColumn}"", '') || ' ' ||
    coalesce(""{lastNameColumn}"", '') || ' ' ||
    coalesce(""{middleNameColumn}"", '')
)";


        // No CLR property has this name, so Property<NpgsqlTsVector>(name) creates a shadow
        // property stored and recomputed by the database.
        entityConfig.Property<NpgsqlTsVector>(vectorColumn)
            .HasComputedColumnSql(fullNameSql, stored: true)
            .ValueGeneratedOnAddOrUpdate();

        // Each full-name property gets its own GIN index on its vector column.
        entityConfig.HasIndex(vectorColumn)
            .HasMethod("GIN");
    }

    /// <summary>
    /// Configure RowVersion for SQLite compatibility
    /// SQLite doesn't support xmin, so uint RowVersion properties get a default value of 0 and are never generated
    /// </summary>
    protected virtual void ConfigureSqliteRowVersion(ModelBuilder modelBuilder)
    {
        var model = modelBuilder.Model;
        foreach (var entityType in model.GetEntityTypes())
        {
            var rowVersionProperty = entityType.FindProperty("RowVersion");
            // Entities without a RowVersion yield null here and are skipped. RowVersion properties
            // of other CLR types are left as they are.
            if (rowVersionProperty?.ClrType == typeof(uint))
            {
                var entityBuilder = modelBuilder.Entity(entityType.ClrType);
                entityBuilder
                    .Property("RowVersion")
                    .HasDefaultValue(0u)
                    .ValueGeneratedNever(); // Don't use Postgres xmin
            }
        }
    }

    /// <summary>
    /// Remove composite primary keys for SQLite compatibility
    /// Use single Id as PK instead of composite key (TenantId, Id)
    /// </summary>
    protected virtual void RemoveCompositePrimaryKeys(ModelBuilder modelBuilder)
    {
        // Collapses a multi-column primary key that includes both TenantId and Id to Id alone.
        // Then, after every key has changed, it rewrites the foreign keys that pointed at the old
        // composite keys.
        var model = modelBuilder.Model;
        foreach (var entityType in model.GetEntityTypes())
        {
            // Find TenantId and Id properties
            var tenantIdProperty = entityType.FindProperty("TenantId");
            var idProperty = entityType.FindProperty("Id");

            // Skip if TenantId or Id properties don't exist
            if (tenantIdProperty == null || idProperty == null)
                continue;

            // Check if entity has composite PK (TenantId, Id)
            var pk = entityType.FindPrimaryKey();
            // Example: (TenantId, Id) becomes (Id). (TenantId, OrderId, LineId) has no Id and is
            // kept, and a single-column key is skipped by the count check.
            if (pk != null && pk.Properties.Count > 1)
            {
                if (pk.Properties.Any(p => p.Name == "TenantId"))
                {
                    if (pk.Properties.Any(p => p.Name == "Id"))
                    {
                        var entityBuilder = modelBuilder.Entity(entityType.ClrType);
                        entityBuilder.HasKey("Id");
                    }
                }
            }
        }

        // Update foreign keys to reference only Id instead of (TenantId, Id)
        UpdateForeignKeysForSqlite(modelBuilder);
    }

    /// <summary>
    /// Update foreign keys to reference only Id for SQLite compatibility
    /// </summary>
    protected virtual void UpdateForeignKeysForSqlite(ModelBuilder modelBuilder)
    {
        // Runs after RemoveCompositePrimaryKeys, so a principal's key check below sees the
        // already-collapsed Id key.
        var model = modelBuilder.Model;
        foreach (var entityType in model.GetEntityTypes())
        {
            // Copied to a list because reconfiguring relationships in the loop changes the
            // entity's foreign-key collection.
            var fks = entityType.GetForeignKeys().ToList();

            foreach (var fk in fks)
            {
                // Single-column foreign keys already point at one column and are left alone.
                if (fk.Properties.Count > 1)
                {
                    // Check if FK has TenantId + another property
                    if (fk.Properties.Any(p => p.Name == "TenantId"))
                    {
                        // Keep only non-TenantId properties for FK constraint
                        var nonTenantProperty = fk.Properties.FirstOrDefault(p => p.Name != "TenantId" && (p.Name.EndsWith("Id", StringComparison.Ordinal) || p.Name == "Id"));
                        // The dependent column is the first non-TenantId property ending in "Id",
                        // e.g. CustomerId from (TenantId, CustomerId). When none matches, the
                        // foreign key is left composite.
                        if (nonTenantProperty != null)
                        {
                            var principalEntityType = fk.PrincipalEntityType;

                            // Check if principal has simple Id PK (not composite TenantId, Id)
                            var principalPk = principalEntityType.FindPrimaryKey();
                            // Only principals whose key is exactly Id are retargeted; a principal
                            // still on a composite key keeps the composite foreign key.
                            if (principalPk != null && principalPk.Properties.Count == 1 && principalPk.Properties[0].Name == "Id")
                            {
                                // Reconfigure the relationship with only the Id property as foreign key
                                var entityBuilder = modelBuilder.Entity(entityType.ClrType);
                                // The relationship is rebuilt through its navigation names, so EF
                                // reconfigures the existing relationship rather than adding a
                                // second one. The old TenantId column stays as a plain property.
                                var dependentToPrincipal = fk.DependentToPrincipal;
                                var principalToDependent = fk.PrincipalToDependent;

                                // When there is a collection navigation on the principal, it is
                                // kept. A foreign key with no dependent-side navigation matches
                                // neither branch and stays unchanged.
                                if (dependentToPrincipal != null && principalToDependent != null)
                                {
                                    entityBuilder
                                        .HasOne(dependentToPrincipal.ClrType, dependentToPrincipal.Name)
                                        .WithMany(principalToDependent.Name)
                                        .HasForeignKey(nonTenantProperty.Name)
                                        .OnDelete(fk.DeleteBehavior);
                                }
                                else if (dependentToPrincipal != null)
                                {
                                    // With no inverse navigation, the relationship is rebuilt as a
                                    // one-to-many without a collection on the principal.
                                    entityBuilder
                                        .HasOne(dependentToPrincipal.ClrType, dependentToPrincipal.Name)
                                        .WithMany()
                                        .HasForeignKey(nonTenantProperty.Name)
                                        .OnDelete(fk.DeleteBehavior);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
