/*
 * Streams projected search results inside a transaction and deletes entities by key. The search
 * reuses a transaction the context already has. Otherwise it opens its own at the requested
 * isolation level, commits once the last item has been yielded, and rolls back if enumeration ends
 * early. The delete methods build an Id predicate for the shared Delete helper and report whether
 * any row was removed.
 */
using System.Data;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Melnolio.Common.Domain.DataBase.Enums;
using Melnolio.Common.Domain.DataBase.Repositories;
using Melnolio.Common.Primitives.Entity;
using Melnolio.Common.Primitives.Pagination;

namespace Melnolio.Common.Infrastructure.DataBase.Repositories;

public abstract partial class DbRepository<TDbContext, TEntityId, TEntity> : IDbRepository<TEntityId, TEntity>
	where TDbContext : BaseDbContext<TDbContext>
	where TEntityId : ISpanFormattable, IUtf8SpanFormattable, IComparable<TEntityId>, IEquatable<TEntityId>
	where TEntity : class, IAbstractEntity<TEntityId>
{
    /// <inheritdoc />
    public async IAsyncEnumerable<TProjection> SearchStreamAsync<TProjection>(
            Func<IQueryable<TEntity>, IQueryable<TEntity>>? buildQuery,
            Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>>? orderBy,
            Expression<Func<TEntity, TProjection>> selector,
            IsolationLevel isolationLevel,
            SelectLockMode lockMode,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken
        )
    {
        // With an open transaction, results stream under it, and its owner decides whether to
        // commit or roll back.
        if (DbContext.Database.CurrentTransaction is not null)   
        {
            await foreach (var item in BuildSearchOrderedQuery(buildQuery, orderBy, lockMode)
                .Select(selector)
                .AsAsyncEnumerable()
                .WithCancellation(cancellationToken))
            {
                yield return item;
            }
            yield break;
        }
        await using var transaction = await CreateTransactionScope(isolationLevel, cancellationToken);
        
        // Set only after commit, so an exception, cancellation or a consumer breaking out of the
        // loop leaves it false, and the finally block rolls back.
        var success = false;

        try
        {
            await foreach (var item in BuildSearchOrderedQuery(buildQuery, orderBy, lockMode)
                .Select(selector)
                .AsAsyncEnumerable()
                .WithCancellation(cancellationToken))
            {
                yield return item;
            }
            
            // The commit runs only after the consumer has read every item, so the transaction
            // stays open for the whole enumeration.
            await transaction.CommitAsync(cancellationToken);
            success = true;
        }
        finally
        {
            if (!success)
            {
                await transaction.RollbackAsync(cancellationToken);
            }
        }
    }

    /// <inheritdoc />
    public async ValueTask<bool> DeleteAsync(TEntityId key, CancellationToken cancellationToken)
    {
        var affectedRows = await Delete(entity => entity.Id.Equals(key), cancellationToken);

        // A key with no matching row gives 0 affected rows, so the method returns false.
        return affectedRows >= 1;
    }
    
    /// <inheritdoc />
    public async ValueTask<bool> DeleteManyAsync(IReadOnlyCollection<TEntityId> keys, CancellationToken cancellationToken)
    {
        var affectedRows = await Delete(entity => keys.Contains(entity.Id), cancellationToken);

        // True when at least one key was deleted, not necessarily all of them.
        return affectedRows >= 1;
    }
}
