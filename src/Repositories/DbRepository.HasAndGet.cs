/*
 * Read-only lookups by identifier against the context's DbSet, covering existence checks, single
 * fetches, projections and batch fetches. Each method builds one asynchronous query. Entity
 * fetches use AsNoTracking, so the change tracker does not watch the returned objects. Overloads
 * that take a SelectLockMode pass it to ForUpdate before the key filter. GetOrThrow turns a
 * missing row into MelnolioEntityNotFoundException.
 */
using Microsoft.EntityFrameworkCore;
using Melnolio.Common.Domain.DataBase.Enums;
using Melnolio.Common.Domain.DataBase.Repositories;
using Melnolio.Common.Infrastructure.DataBase.Abstractions.Exceptions;
using Melnolio.Common.Infrastructure.DataBase.Extensions;
using Melnolio.Common.Primitives.Entity;

namespace Melnolio.Common.Infrastructure.DataBase.Repositories;

/// <inheritdoc cref="IDbRepository{TEntityId, TEntity}" />
public abstract partial class DbRepository<TDbContext, TEntityId, TEntity>
    : IDbRepository<TEntityId, TEntity>
    where TDbContext : BaseDbContext<TDbContext>
    where TEntityId : IEquatable<TEntityId>, IComparable<TEntityId>, ISpanFormattable, IUtf8SpanFormattable
    where TEntity : class, IAbstractEntity<TEntityId>
{
    /// <inheritdoc />
    public async Task<bool> Has(TEntityId key, CancellationToken cancellationToken = default)
    {
        // AnyAsync asks only whether a matching row exists, without loading the entity.
        return await DbSet.Where(q => q.Id.Equals(key))
            .AnyAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task<HashSet<TEntityId>> Has(IReadOnlyCollection<TEntityId> ids, CancellationToken cancellationToken = default)
    {
        // EF Core translates ids.Contains into an IN filter, so only the ids that exist come back.
        // An empty ids collection yields no rows.
        TEntityId[] idsFromDb = await DbSet.Where(q => ids.Contains(q.Id)).Select(q => q.Id).ToArrayAsync(cancellationToken);

        // Requested ids that have no row are simply absent from the set. For example, asking for
        // {1, 2, 3} when only 2 exists returns {2}.
        return idsFromDb.ToHashSet();
    }

    /// <inheritdoc />
    public async Task<TEntity?> Get(TEntityId key, SelectLockMode lockMode, CancellationToken cancellationToken = default)
    {
        return await DbSet.AsNoTracking()
            .ForUpdate(lockMode)
            .FirstOrDefaultAsync(entity => entity.Id.Equals(key), cancellationToken);
    }

    /// <inheritdoc />
    public async Task<TProjection?> Get<TProjection>(TEntityId key, System.Linq.Expressions.Expression<Func<TEntity, TProjection>> selector, CancellationToken cancellationToken = default)
    {
        // The selector is applied in the query, so only the projected columns are read. The result
        // is default when no row matches.
        return await DbSet.AsNoTracking()
            .Where(entity => entity.Id.Equals(key))
            .Select(selector)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task<TEntity> GetOrThrow(TEntityId key, CancellationToken cancellationToken = default)
    {
        TEntity? entity = await DbSet.AsNoTracking()
            .FirstOrDefaultAsync(entity => entity.Id.Equals(key), cancellationToken);
        
        if (entity is null)
        {
            // The message uses the entity type's name and the key's string form.
            throw new MelnolioEntityNotFoundException(typeof(TEntity).Name, key.ToString());
        }

        return entity;
    }

    /// <inheritdoc />
    public async Task<TEntity> GetOrThrow(TEntityId key, SelectLockMode lockMode, CancellationToken cancellationToken = default)
    {
        TEntity? entity = await DbSet.AsNoTracking()
            .ForUpdate(lockMode)
            .FirstOrDefaultAsync(entity => entity.Id.Equals(key), cancellationToken);
        
        if (entity is null)
        {
            throw new MelnolioEntityNotFoundException(typeof(TEntity).Name, key.ToString());
        }

        return entity;
    }

    /// <inheritdoc />
    public async Task<TEntity[]> GetMany(IReadOnlyCollection<TEntityId> keys, SelectLockMode lockMode, CancellationToken cancellationToken = default)
    {
        // Keys with no matching row are skipped, so the array can be shorter than keys. Its order
        // is whatever the database returns.
        return await DbSet.AsNoTracking()
            .ForUpdate(lockMode)
            .Where(entity => keys.Contains(entity.Id))
            .ToArrayAsync(cancellationToken);
    }
}
