/*
 * Provides the async read, paging, create and update operations of a generic EF Core repository
 * for entities keyed by TEntityId. Reads query DbSet untracked, and some of them can take a row
 * lock through ForUpdate. Paged retrieval counts the filtered rows and then fetches one ordered
 * page. Create and update first check for an existing row, either with a caller predicate or by
 * Id. They then save inside the ambient transaction or in one they open and commit, and return a
 * fresh untracked read of the stored row.
 */
using Melnolio.Common.Domain.DataBase.Enums;
using Melnolio.Common.Domain.DataBase.Repositories;
using Melnolio.Common.Infrastructure.DataBase.Extensions;
using Melnolio.Common.Primitives.Entity;
using Melnolio.Common.Primitives.Pagination;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using System.Linq.Expressions;

namespace Melnolio.Common.Infrastructure.DataBase.Repositories;

public abstract partial class DbRepository<TDbContext, TEntityId, TEntity> : IDbRepository<TEntityId, TEntity>
    where TDbContext : BaseDbContext<TDbContext>
    where TEntityId : IEquatable<TEntityId>, IComparable<TEntityId>, ISpanFormattable, IUtf8SpanFormattable
    where TEntity : class, IAbstractEntity<TEntityId>
{
    /// <summary>
    /// Returns null when no row has this Id; the entity comes back untracked, so later changes to
    /// it are not saved unless it is attached again.
    /// </summary>
    public async Task<TEntity?> GetByIdAsync(
        TEntityId id,
        SelectLockMode lockMode = SelectLockMode.Default,
        CancellationToken cancellationToken = default)
    {
        return await DbSet
            .AsNoTracking()
            .ForUpdate(lockMode)
            .FirstOrDefaultAsync(entity => entity.Id.Equals(id), cancellationToken);
    }

    public async ValueTask<bool> ExistsByIdAsync(
        TEntityId key,
        CancellationToken cancellationToken)
    {
        // EF.Property addresses the Id column by name so the comparison translates to SQL;
        // AnyAsync materializes nothing, so no tracking option is needed.
        return await DbSet
            .Where(entity => EF.Property<TEntityId>(entity, nameof(IAbstractEntity<>.Id)).Equals(key))
            .AnyAsync(cancellationToken);
    }

    public async Task<TEntity[]> GetByIdsAsync(
        IReadOnlyCollection<TEntityId> keys,
        SelectLockMode lockMode = SelectLockMode.Default,
        CancellationToken cancellationToken = default)
    {
        // keys.Contains translates to an IN list, so an empty collection yields an empty array; no
        // ordering is applied, so result order is whatever the database returns.
        return await DbSet
            .AsNoTracking()
            .ForUpdate(lockMode)
            .Where(entity => keys.Contains(entity.Id))
            .ToArrayAsync(cancellationToken);
    }

    public async Task<TEntity[]> GetByIdsAsync(
        IReadOnlyCollection<TEntityId> keys,
        CancellationToken cancellationToken = default)
    {
        return await DbSet
            .AsNoTracking()
            .Where(entity => keys.Contains(entity.Id))
            .ToArrayAsync(cancellationToken);
    }

    public async Task<TProjection[]> GetByIdsAsync<TProjection>(
        IReadOnlyCollection<TEntityId> keys,
        Expression<Func<TEntity, TProjection>> selector,
        CancellationToken cancellationToken = default)
    {
        // The selector runs inside the SQL query, so only the projected columns are read.
        return await DbSet
            .AsNoTracking()
            .Where(entity => keys.Contains(entity.Id))
            .Select(selector)
            .ToArrayAsync(cancellationToken);
    }

    public async Task<PagingResult<TEntity>> RetrieveAsync(
        Func<IQueryable<TEntity>, IQueryable<TEntity>> buildQuery,
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBy,
        PagingQuery paging,
        SelectLockMode lockMode,
        CancellationToken cancellationToken)
    {
        var query = BuildFilterBaseQuery(buildQuery, lockMode);

        // The count applies buildQuery to the bare DbSet, without lock or paging, so it reports
        // all matching rows rather than the page size; it is a separate round trip, so it can
        // disagree with the page if rows change in between.
        var totalCount = await buildQuery(DbSet).CountAsync(cancellationToken);
        // ThenBy Id makes the order total: two rows with the same sort key always come out in Id
        // order, so consecutive pages neither repeat nor skip them.
        var entities = await orderBy(query)
            .ThenBy(x => x.Id)
            .ApplyPaging(paging)
            .ToArrayAsync(cancellationToken);

        return new PagingResult<TEntity>(totalCount, entities, paging);
    }

    public async Task<PagingResult<TProjection>> RetrieveAsync<TProjection>(
        Func<IQueryable<TEntity>, IQueryable<TEntity>> buildQuery,
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBy,
        PagingQuery paging,
        SelectLockMode lockMode,
        Expression<Func<TEntity, TProjection>> selector,
        CancellationToken cancellationToken)
    {
        var query = BuildFilterBaseQuery(buildQuery, lockMode);

        var totalCount = await buildQuery(DbSet).CountAsync(cancellationToken);
        // Projection is applied after paging, so only the rows of the requested page are
        // projected.
        var entities = await orderBy(query)
            .ThenBy(x => x.Id)
            .ApplyPaging(paging)
            .Select(selector)
            .ToArrayAsync(cancellationToken);

        return new PagingResult<TProjection>(totalCount, entities, paging);
    }

    public async Task<TEntity> CreateAsync(
        TEntity entity,
        Expression<Func<TEntity, bool>>? selectorPredicate,
        CancellationToken cancellationToken)
    {
        // AddAsync puts the entity into the Added state; the Id is then read from the tracked
        // entry's current value rather than from the entity.
        var entityEntry = await DbSetInternal.AddAsync(entity, cancellationToken);

        var id = entityEntry.Members.Single(member => member.Metadata.Name == nameof(IAbstractEntity<>.Id)).CurrentValue.As<TEntityId>();
        // A caller predicate can detect unique-key or tenant collisions that an Id-only check
        // would miss.
        var exists = selectorPredicate is not null
            ? await DbSet
                .AsNoTracking()
                .Where(selectorPredicate)
                .AnyAsync(cancellationToken)
            : await ExistsByIdAsync(id, cancellationToken);
        
        if (exists)
            throw new InvalidOperationException("Record already exists (id, UQ, or tenant collision)");

        var tenantId = entity.GetTenantId<TEntityId>();
        int count;
        
        // Inside an ambient transaction the save joins it and the owner commits; otherwise a local
        // transaction is opened, and disposing it uncommitted after an exception rolls the save
        // back.
        if (DbContext.Database.CurrentTransaction is not null)
        {
            count = await DbContext.SaveChangesAsync(cancellationToken);
            await DbContext.SetTenantIdSessionContext(tenantId, cancellationToken);
        }
        else
        {
            await using var transaction = await DbContext
                .Database
                .BeginTransactionAsync(cancellationToken);
        
            count = await DbContext.SaveChangesAsync(cancellationToken);
            await DbContext.SetTenantIdSessionContext(tenantId, cancellationToken);
        
            await transaction.CommitAsync(cancellationToken);
        }

        // A save that affects zero rows is treated as a failure, even though no exception was
        // raised.
        if (count <= 0)
            throw new InvalidOperationException("No rows were affected");

        // The row is re-read untracked by Id so the caller receives the values as the database
        // stored them.
        return await DbContext
            .Set<TEntity>()
            .AsNoTracking()
            .FirstAsync(
                row => EF.Property<TEntityId>(row, nameof(IAbstractEntity<TEntityId>.Id)).Equals(id),
                cancellationToken);
    }

    public async Task<TEntity?> UpdateAsync(
        TEntity entity,
        Expression<Func<TEntity, bool>>? selectorPredicate,
        CancellationToken cancellationToken)
    {
        // When neither the predicate nor the Id check finds a row, null is returned before
        // anything is attached or saved.
        var exists = selectorPredicate is not null
            ? await DbSet
                .AsNoTracking()
                .Where(selectorPredicate)
                .AnyAsync(cancellationToken)
            : await ExistsByIdAsync(entity.Id, cancellationToken);
        
        if (!exists)
            return null;
        
        // Marking the whole entity Modified makes the save write every mapped column, not only the
        // changed ones.
        DbSetInternal.Entry(entity).State = EntityState.Modified;

        // Tenant ID for Business-tables queries are enforced by Domain EF DataBase filters so set is not required.
        // Tenant ID for Infrastructure-tables queries are not consistent so set is required.
        if (entity.GetTenantId<TEntityId>() is { } tenantId)
            await DbContext.SetTenantIdSessionContext(tenantId, cancellationToken);
        
        int count;

        // Uses the same ambient-or-local transaction rule as CreateAsync, but here the tenant
        // context has already been set before saving.
        if (DbContext.Database.CurrentTransaction is not null)
        {
            count = await DbContext.SaveChangesAsync(cancellationToken);
        }
        else
        {
            await using var transaction = await DbContext
                .Database
                .BeginTransactionAsync(cancellationToken);
        
            count = await DbContext.SaveChangesAsync(cancellationToken);
        
            await transaction.CommitAsync(cancellationToken);
        }

        if (count <= 0)
            throw new InvalidOperationException("No rows were affected");

        // Re-reads the updated row by Id, untracked, so the returned entity reflects the stored
        // state.
        return await DbContext
            .Set<TEntity>()
            .AsNoTracking()
            .FirstAsync(
                row => EF.Property<TEntityId>(row, nameof(IAbstractEntity<TEntityId>.Id)).Equals(entity.Id),
                cancellationToken);
    }
}
