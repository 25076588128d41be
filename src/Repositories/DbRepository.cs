/*
 * Provides a generic Entity Framework Core repository for one entity type. It offers reads,
 * inserts, bulk and tracked updates, and race-tolerant AddOrGet and Upsert operations. Reads go
 * through DbSet, which passes the raw set through every registered interceptor; inserts and the
 * post-conflict lookup use the raw set directly. Most public operations run inside
 * ExecuteInTransactionScope, which joins an open transaction or opens and commits one at the given
 * isolation level. The insert-or-update paths first look up and lock the row, then insert; a
 * unique-key conflict from a concurrent writer is caught and resolved by reloading that writer's
 * row.
 */
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using Melnolio.Common.Domain.DataBase.Enums;
using Melnolio.Common.Domain.DataBase.Repositories;
using Melnolio.Common.Infrastructure.DataBase.Extensions;
using Melnolio.Common.Infrastructure.DataBase.Repositories.Interceptors;
using Melnolio.Common.Primitives.Entity;

namespace Melnolio.Common.Infrastructure.DataBase.Repositories;

/// <summary>
/// Типизированный базовый репозиторий.
/// </summary>
/// <typeparam name="TDbContext">Тип контекста базы данных.</typeparam>
/// <typeparam name="TEntityId">Тип первичного ключа сущности.</typeparam>
/// <typeparam name="TEntity">Тип сущности.</typeparam>
public abstract partial class DbRepository<TDbContext, TEntityId, TEntity>
    : IDbRepository<TEntityId, TEntity>
    where TDbContext : BaseDbContext<TDbContext>
    where TEntityId : IEquatable<TEntityId>, IComparable<TEntityId>, ISpanFormattable, IUtf8SpanFormattable
    where TEntity : class, IAbstractEntity<TEntityId>
{
    /// <summary>
    /// Shared with derived classes; every query, insert and SaveChangesAsync call in this class
    /// goes through this one context, so SaveChangesAsync persists everything it tracks, not just
    /// the entity at hand.
    /// </summary>
    protected TDbContext DbContext { get; }

    /// <summary>
    /// Raw set with no interceptors applied; used for inserts and for the lookup after a unique-key
    /// conflict, so rows an interceptor would filter out are still found there.
    /// </summary>
    private DbSet<TEntity> DbSetInternal { get; }

    /// <summary>
    /// Builds a new query on each access by running the raw set through all interceptors; with no
    /// interceptors it is the raw set itself.
    /// </summary>
    protected IQueryable<TEntity> DbSet => Intercept(DbSetInternal);

    /// <summary>
    /// Interceptors are applied in collection order, each receiving the query produced by the
    /// previous one, so a later interceptor sees the earlier ones' filters.
    /// </summary>
    private IQueryable<TEntity> Intercept(IQueryable<TEntity> queryable)
    {
        foreach (IDbRepositoryInterceptor<TEntity> interceptor in Interceptors)
        {
            queryable = interceptor.InterceptQuery(queryable);
        }

        return queryable;
    }

    /// <summary>
    /// Empty when the obsolete constructor is used, which makes DbSet behave exactly like the raw
    /// set.
    /// </summary>
    private IReadOnlyCollection<IDbRepositoryInterceptor<TEntity>> Interceptors { get; }

    /// <summary>
    /// The entity set is resolved once here and reused for the repository's lifetime.
    /// </summary>
    protected DbRepository(DbRepositoryConstructor<TDbContext, TEntity> constructor)
    {
        DbContext = constructor.DbContext;
        DbSetInternal = DbContext.Set<TEntity>();
        Interceptors = constructor.Interceptors;
    }

    /// <summary>
    /// Falls back to "Unknown" when the context reports no provider name.
    /// </summary>
    public string ProviderName => DbContext.Database.ProviderName ?? "Unknown";

    /// <summary>
    /// True only when the context is configured with the Npgsql provider.
    /// </summary>
    public bool IsFullTextEnabled => DbContext.Database.IsNpgsql();

    /// <summary>
    /// Returns an untracked, optionally locked, ordered query. The trailing ThenBy on Id breaks
    /// ties, so rows with equal sort keys always come back in the same order. For example, two rows
    /// with the same name come out ordered by Id.
    /// </summary>
    private IOrderedQueryable<TEntity> BuildSearchOrderedQuery(
        Func<IQueryable<TEntity>, IQueryable<TEntity>> buildQuery,
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>> orderBy,
        SelectLockMode lockMode
    )
    {
        // No tracking, so entities returned from this query are not saved by a later
        // SaveChangesAsync.
        IQueryable<TEntity> query = buildQuery(DbSet).AsNoTracking();

        // Locking is added only when a mode other than None is requested; the lock mode is applied
        // before ordering.
        if (lockMode != SelectLockMode.None)
        {
            query = query.ForUpdate(lockMode);
        }

        IOrderedQueryable<TEntity> orderedQuery = orderBy(query);

        return orderedQuery.ThenBy(entity => entity.Id);
    }

    /// <summary>
    /// The query is tracked so that changes made to the returned entity are written by the next
    /// SaveChangesAsync. It returns null when no row matches; the lock is applied through ForUpdate
    /// with SelectLockMode.Update.
    /// </summary>
    public Task<TEntity?> FindForUpdate(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken)
    {
        return DbSet.AsTracking()
            .ForUpdate(SelectLockMode.Update)
            .FirstOrDefaultAsync(predicate, cancellationToken);
    }

    /// <summary>
    /// Добавляет сущность; при нарушении уникальности возвращает уже созданную параллельным запросом сущность,
    /// при успешном добавлении возвращает null.
    /// При гонке записей полагается на unique-constraint на ключе/предикате.
    /// </summary>
    private async Task<TEntity?> AddAndFindConcurrentEntity(
        TEntity entity,
        Expression<Func<TEntity, bool>> selectorPredicate,
        CancellationToken cancellationToken
    )
    {
        try
        {
            // If the insert fails, the entity is still attached in the Added state until the catch
            // block below detaches it.
            await DbSetInternal.AddAsync(entity, cancellationToken).ConfigureAwait(false);
            await DbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return null;
        }
        catch (DbUpdateException ex) when (IsUniqueConstraintViolation(ex))
        {
            // The entity that failed to insert is detached, so a later save does not insert it
            // again.
            DbContext.Entry(entity).State = EntityState.Detached;

            // Reloads, tracked and locked, the row another writer inserted. It uses the same
            // predicate the caller matched on, so the winner is found only if the predicate covers
            // the conflicting unique key.
            TEntity? concurrentEntity = await DbSetInternal
                .AsTracking()
                .ForUpdate(SelectLockMode.Update)
                .FirstOrDefaultAsync(selectorPredicate, cancellationToken)
                .ConfigureAwait(false);

            // Only a match counts as a resolved race; any other outcome goes on to rethrow the
            // original exception.
            if (concurrentEntity is not null)
            {
                return concurrentEntity;
            }

            // Rethrows the original DbUpdateException when no matching row exists, for example
            // when the conflict was on a different unique constraint than the one the predicate
            // describes.
            throw;
        }
    }

    /// <summary>
    /// Classifies a save failure as a unique-key conflict for PostgreSQL or SQLite only; for any
    /// other provider it returns false and the exception propagates from
    /// AddAndFindConcurrentEntity.
    /// </summary>
    private static bool IsUniqueConstraintViolation(DbUpdateException exception)
    {
        Exception? innerException = exception.InnerException;

        // Npgsql exposes the SQLSTATE code, and the library's UniqueViolation constant is compared
        // against it.
        if (innerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation })
        {
            return true;
        }

        if (innerException is not DbException dbException)
        {
            return false;
        }

        // SQLite is detected by type name and its extended error code is read by reflection, so
        // this assembly needs no compile-time reference to the SQLite provider.
        return dbException.GetType().FullName == "Microsoft.Data.Sqlite.SqliteException"
               // SQLITE_CONSTRAINT_PRIMARYKEY | SQLITE_CONSTRAINT_UNIQUE
               && dbException.GetType().GetProperty("SqliteExtendedErrorCode")?.GetValue(dbException) is 1555 or 2067;
    }

    /// <summary>
    /// Shared final step of the Upsert overloads once an existing row is in hand. A null predicate
    /// means the update always applies; when the predicate returns false, nothing is saved and the
    /// entity comes back unchanged with Skipped.
    /// </summary>
    public async Task<(TEntity Entity, UpsertStatus Status)> UpdateExisting(
        TEntity entity,
        Action<TEntity> updater,
        Func<TEntity, bool>? predicate,
        CancellationToken cancellationToken
    )
    {
        if (predicate?.Invoke(entity) ?? true)
        {
            updater(entity);
            // Saves every pending change in the context, including anything else tracked before
            // this call.
            await DbContext.SaveChangesAsync(cancellationToken);
            return (entity, UpsertStatus.Updated);
        }

        return (entity, UpsertStatus.Skipped);
    }

    /// <summary>
    /// Applies the caller's filter to the intercepted set, turns tracking off, and adds a lock only
    /// when one is requested; it is used by the FindById and GetById reads.
    /// </summary>
    private IQueryable<TEntity> BuildFilterBaseQuery(
        Func<IQueryable<TEntity>, IQueryable<TEntity>> buildQuery,
        SelectLockMode lockMode
    )
    {
        IQueryable<TEntity> query = buildQuery(DbSet).AsNoTracking();

        if (lockMode != SelectLockMode.None)
        {
            query = query.ForUpdate(lockMode);
        }

        return query;
    }

    /// <summary>
    /// Выполняет действие в транзакции; если текущей транзакции нет, создаёт её с указанным уровнем изоляции
    /// и фиксирует после выполнения действия.
    /// </summary>
    /// <param name="action">Действие внутри транзакции.</param>
    /// <param name="isolationLevel">Уровень изоляции транзакции.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <typeparam name="T">Тип результата.</typeparam>
    /// <returns>Результат выполнения действия.</returns>
    public async Task<T> ExecuteInTransactionScope<T>(
        Func<Task<T>> action,
        IsolationLevel isolationLevel,
        CancellationToken cancellationToken
    )
    {
        // When a transaction is already open, the action joins it; the requested isolation level
        // is then ignored and nothing is committed here, so the outer owner decides the outcome.
        if (DbContext.Database.CurrentTransaction == null)
        {
            // CreateTransactionScope is called only on this branch, so each call opens at most one
            // transaction.
            IDbContextTransaction transaction = await CreateTransactionScope(isolationLevel, cancellationToken);

            // If the action throws, CommitAsync is skipped, and disposing an uncommitted EF Core
            // transaction rolls it back.
            await using (transaction)
            {
                T actionResult = await action.Invoke();

                // Commit happens only after the action completes, so any locks the action took are
                // held until this point.
                await transaction.CommitAsync(cancellationToken);
                return actionResult;
            }
        }

        return await action.Invoke();
    }

    /// <inheritdoc cref="IDbRepository{TEntityId,TEntity}.Upsert(TEntityId,System.Action{TEntity},System.Func{TEntity,bool}?,System.Threading.CancellationToken)"/>
    public async ValueTask<(TEntity Entity, UpsertStatus Status)> Upsert(
        TEntityId entityId,
        Action<TEntity> updater,
        Func<TEntity, bool>? predicate,
        CancellationToken cancellationToken
    )
    {
        // Uses a default factory that needs a public parameterless constructor on TEntity;
        // Activator throws otherwise.
        return await Upsert(
            entityId,
            () =>
            {
                TEntity entity = Activator.CreateInstance<TEntity>();
                ArgumentNullException.ThrowIfNull(entity);
                return entity;
            },
            updater,
            predicate,
            cancellationToken
        );
    }

    /// <inheritdoc cref="IDbRepository{TEntityId,TEntity}.Upsert(System.Linq.Expressions.Expression{System.Func{TEntity,bool}},System.Action{TEntity},System.Func{TEntity,bool}?,System.Threading.CancellationToken)"/>
    public async ValueTask<(TEntity Entity, UpsertStatus Status)> Upsert(
        Expression<Func<TEntity, bool>> selectorPredicate,
        Action<TEntity> updater,
        Func<TEntity, bool>? predicate = null,
        CancellationToken cancellationToken = default)
    {
        // Same default factory as the key-based overload, but the row is matched by an arbitrary
        // selector instead of the key.
        return await Upsert(
            selectorPredicate,
            () =>
            {
                TEntity entity = Activator.CreateInstance<TEntity>();
                ArgumentNullException.ThrowIfNull(entity);
                return entity;
            },
            updater,
            predicate,
            cancellationToken
        );
    }

    /// <inheritdoc cref="IDbRepository{TEntityId,TEntity}.AddOrGet(TEntityId,System.Func{TEntity},System.Threading.CancellationToken)"/>
    public ValueTask<(TEntity Entity, bool Created)> AddOrGet(
        TEntityId id,
        Func<TEntity> factory,
        CancellationToken cancellationToken
    )
    {
        // Turns the key into an equality predicate on Id and reuses the predicate-based AddOrGet.
        return AddOrGet(entity => entity.Id.Equals(id), factory, cancellationToken);
    }

    /// <inheritdoc cref="IDbRepository{TEntityId,TEntity}.AddOrGet(System.Linq.Expressions.Expression{System.Func{TEntity,bool}},System.Func{TEntity},System.Threading.CancellationToken)"/>
    public async ValueTask<(TEntity Entity, bool Created)> AddOrGet(
        Expression<Func<TEntity, bool>> predicate,
        Func<TEntity> factory,
        CancellationToken cancellationToken
    )
    {
        // Runs lookup and insert in one ReadCommitted scope. Created is true only when this call's
        // insert succeeded; an existing row or a row inserted concurrently by another writer both
        // give false.
        return await ExecuteInTransactionScope(
            async () =>
            {
                // Locks an existing row so the returned entity cannot change until the scope
                // commits.
                TEntity? entity = await FindForUpdate(predicate, cancellationToken).ConfigureAwait(false);
                if (entity is null)
                {
                    entity = factory();
                    // A factory that returns null fails here before anything is added to the
                    // context.
                    ArgumentNullException.ThrowIfNull(entity);

                    // A non-null result means another writer inserted a matching row first; that
                    // row is returned in place of this call's entity.
                    if (await AddAndFindConcurrentEntity(entity, predicate, cancellationToken).ConfigureAwait(false) is
                        { } duplicateEntity)
                    {
                        return (duplicateEntity, false);
                    }

                    return (entity, true);
                }

                return (entity, false);
            },
            IsolationLevel.ReadCommitted,
            cancellationToken
        );
    }

    /// <inheritdoc cref="IDbRepository{TEntityId,TEntity}.Upsert(TEntityId,System.Func{TEntity},System.Action{TEntity},System.Func{TEntity,bool}?,System.Threading.CancellationToken)"/>
    public async ValueTask<(TEntity Entity, UpsertStatus Status)> Upsert(
        TEntityId entityId,
        Func<TEntity> factory,
        Action<TEntity> updater,
        Func<TEntity, bool>? predicate,
        CancellationToken cancellationToken = default
    )
    {
        // Runs lookup, insert and update in one ReadCommitted scope. On the create path the
        // factory's entity is saved as returned and Created is reported; the updater and predicate
        // run only when a row already exists or a concurrent insert won.
        return await ExecuteInTransactionScope(
            async () =>
            {
                // The same expression serves both for the locked lookup and for finding the
                // competing row after a conflict.
                Expression<Func<TEntity, bool>> selectorPredicate = entity => entity.Id.Equals(entityId);

                TEntity? entity = await FindForUpdate(selectorPredicate, cancellationToken)
                    .ConfigureAwait(false);

                if (entity is null)
                {
                    entity = factory();
                    ArgumentNullException.ThrowIfNull(entity);

                    if (await AddAndFindConcurrentEntity(entity, selectorPredicate, cancellationToken)
                            .ConfigureAwait(false) is
                        { } duplicateEntity)
                    {
                        // The competitor's row is updated under the lock taken during recovery, so
                        // a create that lost the race still applies this caller's updater.
                        return await UpdateExisting(duplicateEntity, updater, predicate, cancellationToken)
                            .ConfigureAwait(false);
                    }

                    return (entity, UpsertStatus.Created);
                }

                // An existing row found by the locked lookup goes straight to the conditional
                // update.
                return await UpdateExisting(entity, updater, predicate, cancellationToken).ConfigureAwait(false);
            },
            IsolationLevel.ReadCommitted,
            cancellationToken
        );
    }

    /// <inheritdoc cref="IDbRepository{TEntityId,TEntity}.Upsert(System.Linq.Expressions.Expression{System.Func{TEntity,bool}},System.Func{TEntity},System.Action{TEntity},System.Func{TEntity,bool}?,System.Threading.CancellationToken)"/>
    public async ValueTask<(TEntity Entity, UpsertStatus Status)> Upsert(
        Expression<Func<TEntity, bool>> selectorPredicate,
        Func<TEntity> factory,
        Action<TEntity> updater,
        Func<TEntity, bool>? predicate = null,
        CancellationToken cancellationToken = default)
    {
        // Same flow as the key-based Upsert, but rows are matched by the caller's selector. If the
        // selector matches several rows, only the first one returned is locked and updated.
        return await ExecuteInTransactionScope(
            async () =>
            {
                TEntity? entity = await FindForUpdate(selectorPredicate, cancellationToken);

                if (entity is null)
                {
                    entity = factory();
                    ArgumentNullException.ThrowIfNull(entity);

                    if (await AddAndFindConcurrentEntity(entity, selectorPredicate, cancellationToken) is
                        { } duplicateEntity)
                    {
                        // The row inserted by the concurrent writer receives this caller's
                        // updater, subject to the predicate.
                        return await UpdateExisting(duplicateEntity, updater, predicate, cancellationToken);
                    }

                    return (entity, UpsertStatus.Created);
                }

                return await UpdateExisting(entity, updater, predicate, cancellationToken);
            },
            IsolationLevel.ReadCommitted,
            cancellationToken
        );
    }

    /// <inheritdoc cref="IDbRepository{TEntityId,TEntity}.Add"/>
    public async ValueTask<EntityEntry<TEntity>> Add(
        TEntity entity,
        CancellationToken cancellationToken = default
    )
    {
        // Wrapped in a transaction scope so that, when the caller already has a transaction open,
        // the insert joins it.
        return await ExecuteInTransactionScope(
            async () =>
            {
                EntityEntry<TEntity> entry = await DbSetInternal
                    .AddAsync(entity, cancellationToken);

                // After saving, the returned entry reflects any values the store generated, such
                // as a database-assigned key.
                await DbContext.SaveChangesAsync(cancellationToken);
                return entry;
            },
            IsolationLevel.ReadCommitted,
            cancellationToken
        );
    }

    /// <inheritdoc cref="IDbRepository{TEntityId,TEntity}.AddRange"/>
    public async Task AddRange(
        IReadOnlyCollection<TEntity> entities,
        CancellationToken cancellationToken = default
    )
    {
        // All entities are added and saved by one SaveChangesAsync call in one transaction, so a
        // failure stores none of them.
        await ExecuteInTransactionScope(
            async () =>
            {
                await DbSetInternal.AddRangeAsync(entities, cancellationToken);
                await DbContext.SaveChangesAsync(cancellationToken);
                // The returned Task only gives the generic scope a result type; the value is
                // discarded.
                return Task.CompletedTask;
            },
            IsolationLevel.ReadCommitted,
            cancellationToken
        );
    }

    /// <inheritdoc cref="IDbRepository{TEntityId,TEntity}.AddIf"/>
    public async ValueTask<(bool IsCondition, EntityEntry<TEntity>? Entry)> AddIf(
        TEntity entity,
        Func<TEntity, Task<bool>> predicate,
        CancellationToken cancellationToken = default)
    {
        // The predicate runs inside the transaction scope, before anything is added to the
        // context.
        return await ExecuteInTransactionScope(
            async () =>
            {
                if (await predicate(entity))
                {
                    EntityEntry<TEntity> entry = await DbSetInternal.AddAsync(entity, cancellationToken);

                    await DbContext.SaveChangesAsync(cancellationToken);
                    return (true, entry);
                }

                // When the predicate is false, nothing is added or saved, and the entry is null.
                return (false, (EntityEntry<TEntity>?)null);
            },
            IsolationLevel.ReadCommitted,
            cancellationToken
        );
    }

    /// <inheritdoc cref="IDbRepository{TEntityId,TEntity}.Update(System.Linq.Expressions.Expression{System.Func{TEntity,bool}},System.Linq.Expressions.Expression{System.Func{Microsoft.EntityFrameworkCore.Query.SetPropertyCalls{TEntity},Microsoft.EntityFrameworkCore.Query.SetPropertyCalls{TEntity}}},System.Threading.CancellationToken)"/>
    public async ValueTask<int> Update(
        Expression<Func<TEntity, bool>> predicate,
        Expression<Func<SetPropertyCalls<TEntity>, SetPropertyCalls<TEntity>>> setPropertyCalls,
        CancellationToken cancellationToken = default)
    {
        // A set-based update run directly in the database: the change tracker is bypassed, no
        // transaction scope is opened, and interceptor filters still narrow the affected rows. It
        // returns the number of rows changed.
        return await DbSet
            .Where(predicate)
            .ExecuteUpdateAsync(setPropertyCalls, cancellationToken);
    }

    /// <inheritdoc cref="IDbRepository{TEntityId,TEntity}.Update(TEntityId,System.Action{TEntity},System.Threading.CancellationToken)"/>
    public async ValueTask<TEntity> Update(
        TEntityId key,
        Action<TEntity> updater,
        CancellationToken cancellationToken = default
    )
    {
        // The row is locked and tracked, the updater changes it in memory, and one
        // SaveChangesAsync writes the change before the scope commits.
        return await ExecuteInTransactionScope(
            async () =>
            {
                // A missing key throws InvalidOperationException with the key in its message,
                // rather than returning null.
                TEntity entity = await FindForUpdate(entity => entity.Id.Equals(key), cancellationToken)
                    .ConfigureAwait(false)
                    ?? throw new InvalidOperationException($"Не найдена запись для обновления: {key}");

                updater(entity);
                await DbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                return entity;
            },
            IsolationLevel.ReadCommitted,
            cancellationToken
        );
    }

    /// <inheritdoc cref="IDbRepository{TEntityId,TEntity}.Update(TEntityId,System.Linq.Expressions.Expression{Microsoft.EntityFrameworkCore.Query.SetPropertyCalls{TEntity}},System.Threading.CancellationToken)"/>
    public async ValueTask<bool> Update(
        TEntityId key,
        Expression<Func<SetPropertyCalls<TEntity>, SetPropertyCalls<TEntity>>> setPropertyCalls,
        CancellationToken cancellationToken = default
    )
    {
        // True when at least one row changed; false also when an interceptor hides the row.
        return await DbSet.Where(entity => entity.Id.Equals(key)).ExecuteUpdateAsync(setPropertyCalls, cancellationToken)
                   .ConfigureAwait(false) > 0;
    }

    /// <inheritdoc cref="IDbRepository{TEntityId,TEntity}.Update(System.Collections.Generic.IReadOnlyCollection{TEntityId},System.Linq.Expressions.Expression{System.Func{Microsoft.EntityFrameworkCore.Query.SetPropertyCalls{TEntity},Microsoft.EntityFrameworkCore.Query.SetPropertyCalls{TEntity}}},System.Threading.CancellationToken)"/>
    public async ValueTask<int> Update(
        IReadOnlyCollection<TEntityId> keys,
        Expression<Func<SetPropertyCalls<TEntity>, SetPropertyCalls<TEntity>>> setPropertyCalls,
        CancellationToken cancellationToken = default
    )
    {
        // The key collection becomes a membership test on Id; an empty collection matches no rows
        // and returns 0.
        return await DbSet.Where(entity => keys.Contains(entity.Id)).ExecuteUpdateAsync(setPropertyCalls, cancellationToken)
                   .ConfigureAwait(false);
    }

    /// <inheritdoc cref="IDbRepository{TEntityId,TEntity}.UpdateForEach"/>
    public async ValueTask UpdateForEach(
        Expression<Func<TEntity, bool>> expression,
        Action<TEntity> updater,
        CancellationToken cancellationToken = default
    )
    {
        // Entities are streamed and the updater runs as each one arrives; all changes are written
        // by a single SaveChangesAsync after the loop.
        await ExecuteInTransactionScope(
            async () =>
            {
                // Tracking is turned on explicitly so that changes made by the updater are
                // detected when saving.
                await DbSet.AsTracking()
                    .Where(expression)
                    .ForEachAsync(updater, cancellationToken);

                await DbContext.SaveChangesAsync(cancellationToken);
                return Task.CompletedTask;
            },
            IsolationLevel.ReadCommitted,
            cancellationToken
        );
    }

    /// <inheritdoc cref="IDbRepository{TEntityId,TEntity}.Update(System.Linq.Expressions.Expression{System.Func{TEntity,bool}},System.Action{TEntity},System.Threading.CancellationToken)"/>
    public async ValueTask<IReadOnlyCollection<TEntity>> Update(
        Expression<Func<TEntity, bool>> expression,
        Action<TEntity> updater,
        CancellationToken cancellationToken = default
    )
    {
        // Unlike UpdateForEach, it loads all matches into an array first, so the updated entities
        // can be returned after the save.
        return await ExecuteInTransactionScope(
            async () =>
            {
                TEntity[] entities = await DbSet.AsTracking()
                    .Where(expression)
                    .ToArrayAsync(cancellationToken);

                foreach (TEntity entity in entities)
                {
                    updater(entity);
                }

                await DbContext.SaveChangesAsync(cancellationToken);
                return entities;
            },
            IsolationLevel.ReadCommitted,
            cancellationToken
        );
    }

    /// <inheritdoc cref="IDbRepository{TEntityId,TEntity}.UpdateIf"/>
    public async ValueTask<(bool IsCondition, bool IsUpdated)> UpdateIf(
        TEntityId key,
        Action<TEntity> updater,
        Func<TEntity, Task<bool>> predicate,
        CancellationToken cancellationToken = default
    )
    {
        // The first flag means the row was found, the second that the predicate allowed the update
        // and it was saved.
        return await ExecuteInTransactionScope(
            async () =>
            {
                TEntity? entity = await FindForUpdate(entity => entity.Id.Equals(key), cancellationToken)
                    .ConfigureAwait(false);

                if (entity is null)
                {
                    // A missing row gives (false, false), and the predicate is not called.
                    return (false, false);
                }

                if (await predicate(entity).ConfigureAwait(false))
                {
                    updater(entity);
                    await DbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                    return (true, true);
                }

                // The row exists but the predicate rejected it; nothing is saved, and the lock is
                // released when the scope ends.
                return (true, false);
            },
            IsolationLevel.ReadCommitted,
            cancellationToken
        );
    }

    /// <inheritdoc cref="IDbRepository{TEntityId,TEntity}.Update(TEntityId,System.Func{System.Linq.Expressions.Expression{System.Func{Microsoft.EntityFrameworkCore.Query.SetPropertyCalls{TEntity},Microsoft.EntityFrameworkCore.Query.SetPropertyCalls{TEntity}}}},System.Threading.CancellationToken)"/>
    public ValueTask<bool> Update(
        TEntityId key,
        Func<Expression<Func<SetPropertyCalls<TEntity>, SetPropertyCalls<TEntity>>>> setPropertyCalls,
        CancellationToken cancellationToken = default
    )
    {
        // The expression factory is called exactly once, and the result goes to the key-based
        // set-based update.
        return Update(key, setPropertyCalls(), cancellationToken);
    }

    /// <inheritdoc cref="IDbRepository{TEntityId,TEntity}.GetById{TProjection}(TEntityId,System.Linq.Expressions.Expression{System.Func{TEntity,TProjection}},System.Threading.CancellationToken)"/>
    public async ValueTask<TProjection> GetById<TProjection>(
        TEntityId key,
        Expression<Func<TEntity, TProjection>> selector,
        CancellationToken cancellationToken)
    {
        // Projects in the database and throws InvalidOperationException when the projection comes
        // back null, which includes the case where no row has the key.
        return await ExecuteInTransactionScope(
            async () =>
            {
                TProjection? projection = await DbSet
                    .Where(entity => entity.Id.Equals(key))
                    .Select(selector)
                    .FirstOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);

                return projection ?? throw new InvalidOperationException("Запись не найдена");
            },
            IsolationLevel.ReadCommitted,
            cancellationToken
        );
    }

    /// <inheritdoc cref="IDbRepository{TEntityId,TEntity}.IsExistId"/>
    public async ValueTask<bool> IsExistId(TEntityId key, CancellationToken cancellationToken)
    {
        // Interceptor filters apply, so a row hidden by an interceptor counts as absent.
        return await ExecuteInTransactionScope(
            async () => await DbSet.AnyAsync(entity => entity.Id.Equals(key), cancellationToken),
            IsolationLevel.ReadCommitted,
            cancellationToken
        );
    }

    /// <inheritdoc cref="IDbRepository{TEntityId,TEntity}.GetExistIds"/>
    public async ValueTask<HashSet<TEntityId>> GetExistIds(IReadOnlyCollection<TEntityId> ids, CancellationToken cancellationToken)
    {
        // Returns only the subset of the given ids that exist; duplicate inputs collapse into one
        // entry, and an empty input yields an empty set.
        return await ExecuteInTransactionScope(
            async () =>
            {
                return await DbSet
                    .Where(entity => ids.Contains(entity.Id))
                    .Select(entity => entity.Id)
                    .ToHashSetAsync(cancellationToken);
            },
            IsolationLevel.ReadCommitted,
            cancellationToken
        );
    }

    /// <inheritdoc cref="IDbRepository{TEntityId,TEntity}.FindById"/>
    public async ValueTask<TEntity?> FindById(TEntityId key, CancellationToken cancellationToken)
    {
        // Default read: ReadCommitted with no row lock.
        return await FindById(key, IsolationLevel.ReadCommitted, SelectLockMode.None, cancellationToken);
    }

    /// <inheritdoc cref="IDbRepository{TEntityId,TEntity}.FindById"/>
    public async ValueTask<TEntity?> FindById(
        TEntityId key,
        IsolationLevel isolationLevel,
        SelectLockMode lockMode,
        CancellationToken cancellationToken
    )
    {
        // With no outer transaction, the scope commits right after the read, so a requested lock
        // lasts past this call only when the caller already has a transaction open.
        return await ExecuteInTransactionScope(
            async () =>
            {
                // The result is untracked, so edits to it are not saved unless the entity is
                // attached again.
                return await BuildFilterBaseQuery(source => source.Where(entity => entity.Id.Equals(key)), lockMode)
                    .FirstOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);
            },
            isolationLevel,
            cancellationToken
        );
    }

    /// <inheritdoc cref="IDbRepository{TEntityId,TEntity}.FindById"/>
    public async ValueTask<TProjection?> FindById<TProjection>(
        TEntityId key,
        Expression<Func<TEntity, TProjection>> selector,
        CancellationToken cancellationToken)
    {
        return await ExecuteInTransactionScope(
            async () =>
            {
                // No lock is taken, and only the selected projection is read from the database.
                return await BuildFilterBaseQuery(source => source.Where(entity => entity.Id.Equals(key)), SelectLockMode.None)
                    .Select(selector)
                    .FirstOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);
            },
            IsolationLevel.ReadCommitted,
            cancellationToken
        );
    }

    /// <inheritdoc cref="IDbRepository{TEntityId,TEntity}.GetById"/>
    public async ValueTask<TEntity> GetById(TEntityId key, CancellationToken cancellationToken)
    {
        return await ExecuteInTransactionScope(
            async () =>
            {
                // Same untracked read as FindById, but a missing row throws
                // InvalidOperationException instead of returning null.
                return await BuildFilterBaseQuery(source => source.Where(entity => entity.Id.Equals(key)), SelectLockMode.None)
                    .FirstOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false)
                    ?? throw new InvalidOperationException("Запись не найдена");
            },
            IsolationLevel.ReadCommitted,
            cancellationToken
        );
    }

    /// <summary>
    /// Устаревший конструктор для совместимости со старыми наследниками
    /// без работы с интерцепторами
    /// </summary>
    [Obsolete("Используй версию с DbRepositoryConstructor")]
    protected DbRepository(TDbContext dbContext)
    {
        // Sets up the same state as the main constructor, except that the interceptor list is
        // empty.
        DbContext = dbContext;
        DbSetInternal = DbContext.Set<TEntity>();
        Interceptors = [];
    }
}
