/*
 * Implements the read, count, exists and delete side of a generic EF Core repository over one
 * entity set. Most reads run inside ExecuteInTransactionScope at an isolation level that defaults
 * to ReadCommitted, and lock modes are applied through ForUpdate or BuildSearchOrderedQuery.
 * Overloads cascade: shorter forms fill in SelectLockMode.None and then ReadCommitted, and hand
 * off to the fullest form that does the work. Streams defer all work until enumeration, and the
 * locked streams own a transaction for that whole time. Deletes are set-based ExecuteDeleteAsync
 * statements that run outside ExecuteInTransactionScope.
 */
using System.Linq.Expressions;
using Melnolio.Common.Domain.DataBase.Enums;
using Melnolio.Common.Domain.DataBase.Repositories;
using Melnolio.Common.Infrastructure.DataBase.Extensions;
using Melnolio.Common.Primitives.Entity;
using Melnolio.Common.Primitives.Pagination;
using Microsoft.EntityFrameworkCore;
using System.Data;
using Microsoft.EntityFrameworkCore.Storage;

namespace Melnolio.Common.Infrastructure.DataBase.Repositories;

public abstract partial class DbRepository<TDbContext, TEntityId, TEntity>
    : IDbRepository<TEntityId, TEntity>
    where TDbContext : BaseDbContext<TDbContext>
    where TEntityId : IEquatable<TEntityId>, IComparable<TEntityId>, ISpanFormattable, IUtf8SpanFormattable
    where TEntity : class, IAbstractEntity<TEntityId> {
    
    /// <summary>
    /// Loads one untracked entity by Id at the caller's isolation level, with lockMode applied
    /// through ForUpdate before the Id test.
    /// </summary>
    public async ValueTask<TEntity> GetById(TEntityId key, 
        IsolationLevel isolationLevel, SelectLockMode lockMode, CancellationToken cancellationToken)
    {
        var entity = await ExecuteInTransactionScope(
            () => DbSet.AsNoTracking().ForUpdate(lockMode).FirstOrDefaultAsync(x => x.Id.Equals(key), cancellationToken), isolationLevel, cancellationToken);
        // When no row matches, FirstOrDefaultAsync yields null and the ! only silences the
        // compiler, so callers can receive null despite the non-nullable return type.
        return entity!;
    }
    
    /// <summary>
    /// Runs at ReadCommitted with no lock mode. As with GetById, a miss returns null through the !
    /// below.
    /// </summary>
    public async ValueTask<TEntity> FindBy(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken) {
        var entity = await ExecuteInTransactionScope(async () => await DbSet.AsNoTracking().FirstOrDefaultAsync(predicate, cancellationToken), 
            IsolationLevel.ReadCommitted, cancellationToken);
        return entity!;
    }

    /// <summary>
    /// Lock-aware form: ForUpdate(lockMode) is applied to the untracked set before the predicate,
    /// and the query runs at the caller's isolation level.
    /// </summary>
    public async ValueTask<TEntity> FindBy(Expression<Func<TEntity, bool>> predicate, IsolationLevel isolationLevel, SelectLockMode lockMode, CancellationToken cancellationToken) {
        var entity = await ExecuteInTransactionScope(
            async () => await DbSet.AsNoTracking()
                .ForUpdate(lockMode).FirstOrDefaultAsync(predicate, cancellationToken), isolationLevel, cancellationToken);
        return entity!;
    }

    /// <summary>
    /// The caller's function shapes a query starting from DbSetInternal rather than DbSet. The
    /// shaped query then passes through Intercept before AsNoTracking and the predicate are
    /// applied.
    /// </summary>
    public async ValueTask<TEntity> FindBy(Func<DbSet<TEntity>, IQueryable<TEntity>> set, Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken) {
        var entity = await ExecuteInTransactionScope(async () => await Intercept(set(DbSetInternal)).AsNoTracking().FirstOrDefaultAsync(predicate, cancellationToken), 
            IsolationLevel.ReadCommitted, cancellationToken);
        return entity!;
    }

    /// <summary>
    /// Filters before projecting, so the predicate sees entity columns and only the selected values
    /// are returned. With no OrderBy, the database decides which of several matching rows comes
    /// first. A miss gives default(TProjection) through the !.
    /// </summary>
    public async ValueTask<TProjection> FindBy<TProjection>(Expression<Func<TEntity, TProjection>> selector, Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken) {
        var projection = await ExecuteInTransactionScope(async () => 
                await DbSet.AsNoTracking()
                    .Where(predicate)
                    .Select(selector).FirstOrDefaultAsync(cancellationToken)
            , IsolationLevel.ReadCommitted, cancellationToken);
        return projection!;
    }

    /// <summary>
    /// Keys that match no row are simply absent from the dictionary, so indexing by such a key
    /// throws KeyNotFoundException. Use TryGetValue instead. A key repeated in the input still
    /// yields one entry, because each row comes back once.
    /// </summary>
    public async Task<IReadOnlyDictionary<TEntityId, TEntity>> GetByIds(IReadOnlyCollection<TEntityId> keys, CancellationToken cancellationToken) {
        var entities = await GetListByIds(keys, cancellationToken);
        
        return entities.ToDictionary(entity => entity.Id, entity => entity);
    }

    /// <summary>
    /// EF Core translates keys.Contains into one SQL membership test, so the whole batch is a
    /// single round trip. An empty collection matches nothing and gives an empty array.
    /// </summary>
    public async Task<IReadOnlyCollection<TEntity>> GetListByIds(IReadOnlyCollection<TEntityId> keys, IsolationLevel isolationLevel, SelectLockMode lockMode, CancellationToken cancellationToken)
    {
        return await ExecuteInTransactionScope(async () => 
            await DbSet.AsNoTracking().ForUpdate(lockMode)
                .Where(x => keys.Contains(x.Id)).ToArrayAsync(cancellationToken), isolationLevel, cancellationToken);
    }

    /// <summary>
    /// Unlocked form at ReadCommitted. It has the same membership translation and empty-input
    /// behaviour as the locked overload.
    /// </summary>
    public async Task<IReadOnlyCollection<TEntity>> GetListByIds(IReadOnlyCollection<TEntityId> keys, CancellationToken cancellationToken)
    {
        return await ExecuteInTransactionScope(async () =>
            await DbSet.AsNoTracking().Where(x => keys.Contains(x.Id)).ToArrayAsync(cancellationToken), 
            IsolationLevel.ReadCommitted, cancellationToken);
    }
    
    /// <summary>
    /// Projects after the Id filter, so the results can be matched back to keys only if the
    /// selector includes the Id. Missing keys simply shorten the array.
    /// </summary>
    public async Task<IReadOnlyCollection<TProjection>> GetListByIds<TProjection>(IReadOnlyCollection<TEntityId> keys, Expression<Func<TEntity, TProjection>> selector, CancellationToken cancellationToken)
    {
        return await ExecuteInTransactionScope(async () => 
            await DbSet.AsNoTracking().Where(x => keys.Contains(x.Id))
                .Select(selector).ToArrayAsync(cancellationToken), 
            IsolationLevel.ReadCommitted, cancellationToken);
    }

    /// <summary>
    /// Locked counterpart of GetByIds: GetListByIds reads the rows under lockMode, and they are
    /// then keyed by Id in memory.
    /// </summary>
    public async Task<IReadOnlyDictionary<TEntityId, TEntity>> GetByIds(IReadOnlyCollection<TEntityId> keys, IsolationLevel isolationLevel, SelectLockMode lockMode, CancellationToken cancellationToken)
    {
        var entities = await GetListByIds(keys, isolationLevel, lockMode, cancellationToken);

        return entities.ToDictionary(entity => entity.Id, entity => entity);
    }

    /// <summary>
    /// Shortest Filter form. It fills in no lock, the next overload fills in ReadCommitted, and the
    /// chain ends in the full overload.
    /// </summary>
    public async ValueTask<PagingResult<TEntity>> Filter(
        PagingQuery paging, 
        Func<IQueryable<TEntity>, IQueryable<TEntity>> buildQuery, 
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBy,
        CancellationToken cancellationToken
    ) {
        return await Filter(paging, buildQuery, orderBy, SelectLockMode.None, cancellationToken);
    }
    
    public async ValueTask<PagingResult<TEntity>> Filter(
        PagingQuery paging, 
        Func<IQueryable<TEntity>, IQueryable<TEntity>> buildQuery, 
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBy,
        SelectLockMode lockMode,
        CancellationToken cancellationToken
    ) {
        return await Filter(paging, buildQuery, orderBy, IsolationLevel.ReadCommitted, lockMode, cancellationToken);
    }
    
    public async ValueTask<PagingResult<TEntity>> Filter(
        PagingQuery paging,
        Func<IQueryable<TEntity>, IQueryable<TEntity>> buildQuery,
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBy,
        IsolationLevel isolationLevel,
        SelectLockMode lockMode,
        CancellationToken cancellationToken
    ) {
        // The whole body is a single delegate handed to ExecuteInTransactionScope, so the count
        // and the page below share its transaction.
        return await ExecuteInTransactionScope(async () => {
                // BuildSearchOrderedQuery combines the filter, the order and the lock mode, and
                // only the page is cut from it. ApplyPaging slices this ordered query, so orderBy
                // must give a stable order, or rows can repeat or go missing between pages.
                var dbQuery = BuildSearchOrderedQuery(buildQuery, orderBy, lockMode);

                // Count and page run inside the same transaction, so the total and the page come
                // from one consistent view at the chosen isolation level. The total is counted on
                // the bare filter, since PostgreSQL refuses a lock clause with count(*).
                var totalCount = await buildQuery(DbSet).CountAsync(cancellationToken);
                var entityItems = await dbQuery.ApplyPaging(paging).ToArrayAsync(cancellationToken);

                return new PagingResult<TEntity>(
                    totalCount,
                    entityItems,
                    paging
                );
            },
            isolationLevel,
            cancellationToken
        );
    }

    /// <summary>
    /// Projection forms follow the same cascade: first no lock, then ReadCommitted.
    /// </summary>
    public async ValueTask<PagingResult<TProjection>> Filter<TProjection>(
        PagingQuery paging, 
        Func<IQueryable<TEntity>, IQueryable<TEntity>> buildQuery, 
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBy,
        Expression<Func<TEntity, TProjection>> selector,
        CancellationToken cancellationToken
    ) {
        return await Filter(paging, buildQuery, orderBy, selector, SelectLockMode.None, cancellationToken);
    }
    
    public async ValueTask<PagingResult<TProjection>> Filter<TProjection>(
        PagingQuery paging, 
        Func<IQueryable<TEntity>, IQueryable<TEntity>> buildQuery, 
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBy,
        Expression<Func<TEntity, TProjection>> selector,
        SelectLockMode lockMode,
        CancellationToken cancellationToken)
    {
        return await Filter(paging, buildQuery, orderBy, selector, IsolationLevel.ReadCommitted, lockMode, cancellationToken);
    }


    public async ValueTask<PagingResult<TProjection>> Filter<TProjection>(
            PagingQuery paging,
            Func<IQueryable<TEntity>, IQueryable<TEntity>> buildQuery,
            Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBy,
            Expression<Func<TEntity, TProjection>> selector,
            IsolationLevel isolationLevel,
            SelectLockMode lockMode,
            CancellationToken cancellationToken) {
        return await ExecuteInTransactionScope(async () => {
                var dbQuery = BuildSearchOrderedQuery(buildQuery, orderBy, lockMode);

                // The count is taken on the unlocked filter before projection so that it counts
                // entities, not projected values. The page is cut before Select, which keeps the
                // ordering on entity columns.
                var totalCount = await buildQuery(DbSet).CountAsync(cancellationToken);
                var entityItems = await dbQuery.ApplyPaging(paging).Select(selector).ToArrayAsync(cancellationToken);

                return new PagingResult<TProjection>(
                    totalCount,
                    entityItems,
                    paging
                );
            },
            isolationLevel,
            cancellationToken
        );
    }

    /// <summary>
    /// Returns every matching row in one array with no paging, so the result size is bounded only
    /// by what buildQuery filters out.
    /// </summary>
    public async ValueTask<IReadOnlyCollection<TEntity>> Search(
        Func<IQueryable<TEntity>, IQueryable<TEntity>> buildQuery, 
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBy,
        CancellationToken cancellationToken
    ) {
        return await Search(buildQuery, orderBy, SelectLockMode.None, cancellationToken);
    }
    
    public async ValueTask<IReadOnlyCollection<TEntity>> Search(
        Func<IQueryable<TEntity>, IQueryable<TEntity>> buildQuery, 
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBy,
        SelectLockMode lockMode,
        CancellationToken cancellationToken
    ) {
        return await Search(buildQuery, orderBy, IsolationLevel.ReadCommitted, lockMode, cancellationToken);
    }

    public async ValueTask<IReadOnlyCollection<TEntity>> Search(
        Func<IQueryable<TEntity>, IQueryable<TEntity>> buildQuery, 
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBy,
        IsolationLevel isolationLevel,
        SelectLockMode lockMode,
        CancellationToken cancellationToken)
    {
        // The array is fully materialized inside the transaction scope, so rows read under
        // lockMode are all fetched before the scope ends.
        return await ExecuteInTransactionScope(async () => {
                var dbQuery = BuildSearchOrderedQuery(buildQuery, orderBy, lockMode);
                return await dbQuery.ToArrayAsync(cancellationToken);
            },
            isolationLevel,
            cancellationToken
        );
    }

    public async ValueTask<IReadOnlyCollection<TProjection>> Search<TProjection>(
        Func<IQueryable<TEntity>, IQueryable<TEntity>> buildQuery, 
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBy,
        Expression<Func<TEntity, TProjection>> selector,
        CancellationToken cancellationToken
    ) {
        return await Search(buildQuery, orderBy, selector, SelectLockMode.None, cancellationToken);
    }
    
    public async ValueTask<IReadOnlyCollection<TProjection>> Search<TProjection>(
        Func<IQueryable<TEntity>, IQueryable<TEntity>> buildQuery, 
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBy,
        Expression<Func<TEntity, TProjection>> selector,
        SelectLockMode lockMode,
        CancellationToken cancellationToken
    ) {
        return await Search(buildQuery, orderBy, selector, IsolationLevel.ReadCommitted, lockMode, cancellationToken);
    }

    public async ValueTask<IReadOnlyCollection<TProjection>> Search<TProjection>(
        Func<IQueryable<TEntity>, IQueryable<TEntity>> buildQuery, 
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBy,
        Expression<Func<TEntity, TProjection>> selector,
        IsolationLevel isolationLevel,
        SelectLockMode lockMode,
        CancellationToken cancellationToken)
    {
        return await ExecuteInTransactionScope(async () => {
                // Select comes after the order and the lock, so orderBy can still sort on entity
                // columns that the projection leaves out.
                var dbQuery = BuildSearchOrderedQuery(buildQuery, orderBy, lockMode).Select(selector);
                return await dbQuery.ToArrayAsync(cancellationToken);
            },
            isolationLevel,
            cancellationToken
        );
    }
    
    /// <summary>
    /// Starts no transaction and takes no lock. The query runs only when the caller enumerates,
    /// under whatever transaction is current on the context at that moment. There is no token
    /// parameter, so callers cancel through WithCancellation.
    /// </summary>
    public IAsyncEnumerable<TEntity> SearchAsStream(
        Func<IQueryable<TEntity>, IQueryable<TEntity>> buildQuery,
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBy)
    {
        var orderedQuery = BuildSearchOrderedQuery(buildQuery, orderBy, SelectLockMode.None);

        return orderedQuery.AsAsyncEnumerable();
    }

    public IAsyncEnumerable<TEntity> SearchAsStream(
        Func<IQueryable<TEntity>, IQueryable<TEntity>> buildQuery,
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBy, 
        IsolationLevel isolationLevel, 
        SelectLockMode lockMode,
        CancellationToken cancellationToken = default
        )
    {
        // The private method is an async iterator, so this call returns at once. Its transaction
        // opens only on the first MoveNextAsync, not here.
        return SearchAsStreamWithIsolationAndLock(buildQuery, orderBy, isolationLevel, lockMode, cancellationToken);
    }
    
    public IAsyncEnumerable<TProjection> SearchAsStream<TProjection>(
        Func<IQueryable<TEntity>, IQueryable<TEntity>> buildQuery, 
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBy, 
        Expression<Func<TEntity, TProjection>> selector)
    {
        // The projection is applied after ordering, as in the buffered Search.
        var orderedQuery = BuildSearchOrderedQuery(buildQuery, orderBy, SelectLockMode.None)
            .Select(selector);
            
        return orderedQuery.AsAsyncEnumerable();
    }

    public IAsyncEnumerable<TProjection> SearchAsStream<TProjection>(
        Func<IQueryable<TEntity>, IQueryable<TEntity>> buildQuery, 
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBy, 
        Expression<Func<TEntity, TProjection>> selector,
        IsolationLevel isolationLevel,
        SelectLockMode lockMode,
        CancellationToken cancellationToken = default
    ) {
        return SearchAsStreamProjectionWithIsolationAndLock(buildQuery, orderBy, selector, isolationLevel, lockMode, cancellationToken);
    }


    #region SearchAsStreamWithIsolationAndLock
    
    /// <summary>
    /// EnumeratorCancellation merges this token with any token the consumer passes to
    /// WithCancellation, so either one stops the stream and is also passed to the commit.
    /// </summary>
    private async IAsyncEnumerable<TEntity> SearchAsStreamWithIsolationAndLock(
        Func<IQueryable<TEntity>, IQueryable<TEntity>> buildQuery,
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBy,
        IsolationLevel isolationLevel,
        SelectLockMode lockMode,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken
    ) {
        // The transaction stays open for as long as the caller keeps enumerating, so any row locks
        // taken by lockMode are held until the stream finishes or is disposed. If the consumer
        // stops early, the await using disposes the transaction without ever reaching the commit
        // below. An ambient transaction is joined instead and left to the caller.
        await using var transaction = DbContext.Database.CurrentTransaction is null ? await CreateTransactionScope(isolationLevel, cancellationToken) : null;
        
        var orderedQuery = BuildSearchOrderedQuery(buildQuery, orderBy, lockMode);
            
        var queryToStream = orderedQuery.AsAsyncEnumerable();

        await foreach (var item in queryToStream.WithCancellation(cancellationToken))
        {
            yield return item;
        }
        
        // Reached only after the last row has been yielded and the reader is exhausted, so the
        // commit never runs while rows are still being read.
        if (transaction is not null)
        {
            await transaction.CommitAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Projection twin of the entity stream. The selector is applied after the lock and order, and
    /// the transaction opens on the first MoveNextAsync.
    /// </summary>
    private async IAsyncEnumerable<TProjection> SearchAsStreamProjectionWithIsolationAndLock<TProjection>(
        Func<IQueryable<TEntity>, IQueryable<TEntity>> buildQuery, 
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBy, 
        Expression<Func<TEntity, TProjection>> selector,
        IsolationLevel isolationLevel,
        SelectLockMode lockMode,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken
    ) {
        // As with the entity stream, the transaction and its locks live for the whole enumeration,
        // and an early stop skips the commit. An ambient transaction is joined and left to the caller.
        await using var transaction = DbContext.Database.CurrentTransaction is null ? await CreateTransactionScope(isolationLevel, cancellationToken) : null;
        
        var orderedQuery = BuildSearchOrderedQuery(buildQuery, orderBy, lockMode)
            .Select(selector);
        
        var queryToStream = orderedQuery.AsAsyncEnumerable();
        
        await foreach (var item in queryToStream.WithCancellation(cancellationToken))
        {
            yield return item;
        }
        
        // As above, this runs only after full enumeration, and it is skipped when an outer
        // transaction was joined.
        if (transaction is not null)
        {
            await transaction.CommitAsync(cancellationToken);
        }
    }
    
    #endregion
    
    /// <summary>
    /// Counts the caller's filter at ReadCommitted with no lock mode and no ordering.
    /// </summary>
    public async ValueTask<int> Count(
        Func<IQueryable<TEntity>, IQueryable<TEntity>> buildQuery,
        CancellationToken cancellationToken)
    {
        return await ExecuteInTransactionScope(async () => {
                var dbQuery = buildQuery(DbSet).AsNoTracking();
                return await dbQuery.CountAsync(cancellationToken);
            },
            IsolationLevel.ReadCommitted,
            cancellationToken
        );
    }
    
    /// <summary>
    /// Predicate form: counts directly on DbSet at ReadCommitted.
    /// </summary>
    public async ValueTask<int> Count(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken)
        => await ExecuteInTransactionScope(async () => await DbSet.CountAsync(predicate, cancellationToken), 
            IsolationLevel.ReadCommitted, cancellationToken);

    /// <summary>
    /// Any is IsExist fixed to ReadCommitted with no lock.
    /// </summary>
    public async ValueTask<bool> Any(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken) {
        return await IsExist(predicate, IsolationLevel.ReadCommitted, SelectLockMode.None, cancellationToken);
    }

    /// <summary>
    /// AnyAsync only asks the database whether a row exists, so no entity is loaded.
    /// ForUpdate(lockMode) is applied ahead of the predicate.
    /// </summary>
    public async ValueTask<bool> IsExist(Expression<Func<TEntity, bool>> predicate, IsolationLevel isolationLevel, 
        SelectLockMode lockMode, CancellationToken cancellationToken) 
        => await ExecuteInTransactionScope(async () 
            => await DbSet.ForUpdate(lockMode).Where(predicate).AnyAsync(cancellationToken), 
            isolationLevel, cancellationToken);

    /// <summary>
    /// These token-free overloads forward CancellationToken.None, so they cannot be cancelled.
    /// </summary>
    public ValueTask<bool> Delete(TEntityId key) => 
        Delete(key, CancellationToken.None);

    public ValueTask<int> Delete(Expression<Func<TEntity, bool>> predicate) => 
        Delete(predicate, CancellationToken.None);

    public ValueTask<bool> Delete(IReadOnlyCollection<TEntityId> keys) => 
        Delete(keys, CancellationToken.None);

    /// <summary>
    /// True only when exactly one row was removed. A missing key gives 0, and therefore false.
    /// </summary>
    public async ValueTask<bool> Delete(TEntityId key, CancellationToken cancellationToken)
    {
        return await Delete(x => x.Id.Equals(key), cancellationToken) == 1;
    }

    /// <summary>
    /// ExecuteDeleteAsync sends one DELETE immediately. It needs no SaveChanges and loads no
    /// entities, so instances already tracked by the context are not marked deleted. It runs in the
    /// context's current transaction if there is one.
    /// </summary>
    public async ValueTask<int> Delete(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken) {
        return await DbSet.Where(predicate).ExecuteDeleteAsync(cancellationToken);
    }
    
    public async ValueTask<bool> Delete(IReadOnlyCollection<TEntityId> keys, CancellationToken cancellationToken)
    {
        // Rows are removed even when the check below fails; nothing here rolls them back.
        var deletedRows = await Delete(x => keys.Contains(x.Id), cancellationToken);
        // Compares with the raw input count, so duplicates count twice. For example, keys {5, 5}
        // delete one row, giving 1 against 2 and false. An empty collection deletes nothing and
        // returns true, because 0 equals 0.
        return deletedRows == keys.Count;
    }

    /// <summary>
    /// Virtual, so a derived repository can change how transactions are opened. With no current
    /// transaction the requested level is used. Otherwise the open transaction's level wins: asking
    /// for Serializable while a ReadCommitted transaction is open passes ReadCommitted to
    /// BeginTransactionAsync.
    /// </summary>
    public virtual Task<IDbContextTransaction> CreateTransactionScope
    (
        IsolationLevel isolationLevel, 
        CancellationToken cancellationToken
    ) {
        // GetDbTransaction, from the EF Core storage namespace, exposes the underlying
        // DbTransaction, whose IsolationLevel is read here.
        var currentIsolationLevel = DbContext.Database.CurrentTransaction is null 
            ? isolationLevel : DbContext.Database.CurrentTransaction.GetDbTransaction().IsolationLevel;
        return DbContext.Database.BeginTransactionAsync(currentIsolationLevel, cancellationToken);
    }
}
