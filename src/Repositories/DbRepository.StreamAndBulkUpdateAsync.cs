/*
 * Streams entities from a query built by caller delegates, and updates entities by id through a
 * shared Update helper. StreamAsync reuses a transaction already open on the context. Otherwise it
 * opens its own, commits only after the caller has read every row, and rolls back on error,
 * cancellation or early exit. Both UpdateAsync overloads turn their keys into a predicate on Id
 * and pass it, with the property setters, to Update.
 */
using System.Data;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using Melnolio.Common.Domain.DataBase.Enums;
using Melnolio.Common.Primitives.Entity;

namespace Melnolio.Common.Infrastructure.DataBase.Repositories;

public abstract partial class DbRepository<TDbContext, TEntityId, TEntity>
    where TDbContext : BaseDbContext<TDbContext>
    where TEntityId: IEquatable<TEntityId>, IComparable<TEntityId>, ISpanFormattable, IUtf8SpanFormattable
    where TEntity : class, IAbstractEntity<TEntityId>
{
    /// <summary>
    /// Потоково возвращает найденные сущности. Если транзакция не открыта, открывает свою,
    /// фиксирует её после полного чтения и откатывает при ошибке или прерывании.
    /// </summary>
    /// <param name="buildQuery"></param>
    /// <param name="orderBy"></param>
    /// <param name="lockMode"></param>
    /// <param name="cancellationToken"></param>
    /// <param name="isolationLevel"></param>
    public async IAsyncEnumerable<TEntity> StreamAsync(
        Func<IQueryable<TEntity>, IQueryable<TEntity>> buildQuery,
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBy,
        SelectLockMode lockMode,
        [EnumeratorCancellation] CancellationToken cancellationToken,
        IsolationLevel isolationLevel)
    {
        // The caller owns an outer transaction that is already open, so rows are streamed inside
        // it and this method neither commits nor rolls it back.
        if (DbContext.Database.CurrentTransaction is not null)
        {
            IOrderedQueryable<TEntity> query = BuildSearchOrderedQuery(buildQuery, orderBy, lockMode);

            await foreach (TEntity entity in query.AsAsyncEnumerable().WithCancellation(cancellationToken))
            {
                yield return entity;
            }

            yield break;
        }

        await using IDbContextTransaction transaction = await CreateTransactionScope(isolationLevel, cancellationToken);

        // This is set only after the commit succeeds. If the consumer stops enumerating early,
        // disposal runs the finally block with this still false, so the transaction is rolled
        // back.
        bool committed = false;

        try
        {
            IOrderedQueryable<TEntity> query = BuildSearchOrderedQuery(buildQuery, orderBy, lockMode);

            await foreach (TEntity entity in query.AsAsyncEnumerable().WithCancellation(cancellationToken))
            {
                yield return entity;
            }

            // This is reached only after the last row has been yielded, so a partially read stream
            // never commits.
            await transaction.CommitAsync(cancellationToken);

            committed = true;
        }
        finally
        {
            if (!committed)
            {
                await transaction.RollbackAsync(cancellationToken);
            }
        }
    }

    /// <summary>
    /// Обновляет одну сущность по Id, возвращает true если обновилась.
    /// </summary>
    /// <param name="key"></param>
    /// <param name="setPropertyCalls"></param>
    /// <param name="cancellationToken"></param>
    /// <exception cref="ArgumentException"></exception>
    public async ValueTask<bool> UpdateAsync(TEntityId key, Expression<Func<SetPropertyCalls<TEntity>, SetPropertyCalls<TEntity>>> setPropertyCalls, CancellationToken cancellationToken = default)
    {
        if (key is null)
        {
            throw new ArgumentException("Параметр key обязателен для UpdateAsync.");
        }

        int affected = await Update(q => q.Id.Equals(key), setPropertyCalls, cancellationToken);

        // Zero affected rows means no row had this Id.
        return affected > 0;
    }

    public async ValueTask<int> UpdateAsync(IReadOnlyCollection<TEntityId> keys, Expression<Func<SetPropertyCalls<TEntity>, SetPropertyCalls<TEntity>>> setPropertyCalls, CancellationToken cancellationToken = default)
    {
        // The result is the number of rows changed, which can be lower than keys.Count when some
        // ids match no row.
        return await Update(q => keys.Contains(q.Id), setPropertyCalls, cancellationToken);
    }
}
