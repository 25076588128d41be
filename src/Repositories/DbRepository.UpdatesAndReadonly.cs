/*
 * Implements the update and read operations of a generic EF Core repository whose entities are
 * keyed by a comparable id. Updates load the row as tracked through ForUpdate, apply the caller's
 * updater and then call SaveChangesAsync on the shared DbContext. ForceUpdate falls back to an
 * insert, and if a concurrent insert wins, it updates that row instead. Reads use AsNoTracking, so
 * returned entities stay detached from the context. Keyset paging filters ids past a cursor,
 * orders by id and takes Limit rows, and the materialized variant derives the next cursor from
 * that page.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Melnolio.Common.Domain.DataBase.Repositories;
using Melnolio.Common.Infrastructure.DataBase.Extensions;
using Melnolio.Common.Primitives.Entity;
using Melnolio.Common.Primitives.Pagination;

namespace Melnolio.Common.Infrastructure.DataBase.Repositories;

public abstract partial class DbRepository<
    TDbContext,
    TEntityId,
    TEntity
> : IDbRepository<TEntityId, TEntity>
    where TDbContext : BaseDbContext<TDbContext>
    where TEntityId : IEquatable<TEntityId>,
    IComparable<TEntityId>,
    ISpanFormattable,
    IUtf8SpanFormattable
    where TEntity : class, IAbstractEntity<TEntityId>
{
    /// <summary>
    /// The status is Created only when this call's own insert stands; every other path takes its
    /// status from UpdateExisting.
    /// </summary>
    public async Task<(TEntity entity, UpsertStatus status)> ForceUpdate(
        TEntityId entityId,
        Func<TEntity> factory,
        Action<TEntity> updater,
        Func<TEntity, bool>? predicate = null,
        CancellationToken cancellationToken = default)
    {
        var entity = await FindForUpdate(q => q.Id.Equals(entityId), cancellationToken);
        if (entity is null)
        {
            // Create path
            entity = factory();
            // A factory that returns null throws here, before anything is added to the context.
            ArgumentNullException.ThrowIfNull(entity);
            var duplicateEntity = await AddAndFindConcurrentEntity(entity, q => q.Id.Equals(entityId), cancellationToken);
            if (duplicateEntity is not null)
            {
                // unique violation lost the race → perform atomic update on winner
                // The status is Updated or Unchanged, never Created, because the row already
                // existed.
                return await UpdateExisting(duplicateEntity, updater, predicate, cancellationToken);
            }

            return (entity, UpsertStatus.Created);
        }

        // Update path
        return await UpdateExisting(entity, updater, predicate, cancellationToken);
    }

    public async Task<TEntity> UpdateExistingOrThrow(
        TEntityId key,
        Action<TEntity> updater,
        CancellationToken cancellationToken = default)
    {
        // AsTracking makes the context track the loaded entity, so SaveChangesAsync persists
        // whatever updater changes on it.
        var entity = await DbSet
            .AsTracking()
            .ForUpdate()
            .FirstOrDefaultAsync(q => q.Id.Equals(key), cancellationToken);
        if (entity is not null)
        {
            updater(entity);
            await DbContext.SaveChangesAsync(cancellationToken);
            return entity;
        }

        // The key's string form goes into the exception, which is possible because TEntityId is
        // constrained to ISpanFormattable.
        throw new Abstractions.Exceptions.MelnolioEntityNotFoundException(
            typeof(TEntity).Name,
            key.ToString()
            );
    }

    public async Task<bool> UpdateWithPredicateAsync(
        TEntityId key,
        Func<TEntity, Task<bool>> predicate,
        Action<TEntity> updater,
        CancellationToken cancellationToken = default)
    {
        var entity = await DbSet
            .AsTracking()
            .ForUpdate()
            .FirstOrDefaultAsync(q => q.Id.Equals(key), cancellationToken);
        // The predicate is awaited only for an existing row, and updater runs only when it returns
        // true. A false result covers both a missing row and a rejected predicate, so the caller
        // cannot tell the two apart.
        if (entity is not null && await predicate(entity))
        {
            updater(entity);
            await DbContext.SaveChangesAsync(cancellationToken);
            return true;
        }

        return false;
    }

    public async Task<TProjection?> TryGetProjectedReadonly<TProjection>(
        TEntityId key,
        Expression<Func<TEntity, TProjection>> selector,
        CancellationToken cancellationToken = default)
    {
        // The selector is an expression, so EF can translate the projection into the query. With
        // no match, the result is default(TProjection): null for reference types, or a value such
        // as 0 for value types.
        return await DbSet.AsNoTracking()
            .Where(q => q.Id.Equals(key))
            .Select(selector)
            .FirstOrDefaultAsync(cancellationToken);
    }

    public async Task<TProjection> GetProjectedReadonlyOrThrow<TProjection>(
        TEntityId key,
        Expression<Func<TEntity, TProjection>> selector,
        CancellationToken cancellationToken = default)
    {
        // Throws when no row matches, and also when the projection yields null for a row that
        // exists.
        return await DbSet.AsNoTracking()
                         .Where(q => q.Id.Equals(key))
                         .Select(selector)
                         .FirstOrDefaultAsync(cancellationToken)
                     ?? throw new Abstractions.Exceptions.MelnolioEntityNotFoundException(typeof(TEntity).Name, key.ToString());
    }

    /// <summary>
    /// The task is returned directly without await, so this method has no async state machine.
    /// </summary>
    public Task<TEntity?> TryGetAsReadonly(TEntityId key, CancellationToken cancellationToken = default)
    {
        return DbSet.AsNoTracking()
            .Where(q => q.Id.Equals(key))
            .FirstOrDefaultAsync(cancellationToken);
    }

    public async Task<TEntity> GetAsReadonlyOrThrow(TEntityId key, CancellationToken cancellationToken = default)
    {
        return await DbSet.AsNoTracking()
                         .Where(q => q.Id.Equals(key))
                         .FirstOrDefaultAsync(cancellationToken)
                     ?? throw new Abstractions.Exceptions.MelnolioEntityNotFoundException(typeof(TEntity).Name, key.ToString());
    }

    public async Task<ICollection<TEntity>> GetManyAsReadonly(IEnumerable<TEntityId> keys, CancellationToken cancellationToken = default)
    {
        // Any IReadOnlyCollection is used as it is, duplicates included. Other sequences are
        // copied once into a HashSet, so a lazy enumerable is not enumerated again while the query
        // is built.
        var keysSet = keys is IReadOnlyCollection<TEntityId> set ? set : keys.ToHashSet();
        return await DbSet.AsNoTracking()
            .Where(q => keysSet.Contains(q.Id))
            .ToListAsync(cancellationToken);
    }

    public async Task<ICollection<TEntity>> GetAllByQueryAsReadonly(
        KeySetPaginationQuery<TEntityId> query,
        CancellationToken cancellationToken = default)
    {
        var q = DbSet.AsNoTracking();

        // A cursor equal to default counts as none, as NextCursor uses default for "no next page".
        if (query.LastSeenId is { } id && !id.Equals(default))
        {
            // The cursor keeps the ids after the last seen one in the page order.
            q = query.Order == OrderDirection.Asc
                ? q.Where(e => e.Id.CompareTo(id) > 0)
                : q.Where(e => e.Id.CompareTo(id) < 0);
        }

        // Any Order other than Asc sorts descending. For example, with Asc, cursor 10, Limit 3 and
        // ids 8, 11, 12, 15, the page is 11, 12, 15.
        q = query.Order switch
        {
            OrderDirection.Asc => q.OrderBy(e => e.Id),
            _ => q.OrderByDescending(e => e.Id),
        };

        // Limit is used exactly as given here, and only GetAllByQueryAsMaterialized normalizes it
        // first.
        q = q.Take(query.Limit);

        return await q.ToListAsync(cancellationToken);
    }

    public async Task<MaterializedPaginationResult<TEntityId, TEntity>> GetAllByQueryAsMaterialized(
        KeySetPaginationQuery<TEntityId> query,
        CancellationToken cancellationToken = default)
    {
        var normalized = query.Normalize();
        var items = await GetAllByQueryAsReadonly(normalized, cancellationToken);
        // A full page yields its last id as the cursor, and a shorter page yields default, which
        // ends paging. With Limit 3, ids 11, 12, 15 give cursor 15, while 11, 12 give default. A
        // last page that happens to be full still yields a cursor, and the next request returns no
        // items.
        var nextCursor = items.Count == normalized.Limit ? items.Last().Id : default;
        return new MaterializedPaginationResult<TEntityId, TEntity>(
            items,
            new KeySetPaginationResult<TEntityId>
            {
                Limit = normalized.Limit,
                Order = normalized.Order,
                NextCursor = nextCursor,
            }
            );
    }

}
