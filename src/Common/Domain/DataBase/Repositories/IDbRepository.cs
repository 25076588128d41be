using System.Data;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Query;
using Melnolio.Common.Domain.DataBase.Enums;

namespace Melnolio.Common.Domain.DataBase.Repositories;

/// <summary>
/// Repository of one entity type, keyed by TEntityId.
/// </summary>
public interface IDbRepository<TEntityId, TEntity>
    where TEntity : class
{
    /// <summary>
    /// Updates the row with the key, or creates it with a parameterless constructor first. The
    /// update runs only when the predicate holds.
    /// </summary>
    ValueTask<(TEntity Entity, UpsertStatus Status)> Upsert(
        TEntityId entityId,
        Action<TEntity> updater,
        Func<TEntity, bool>? predicate,
        CancellationToken cancellationToken);

    /// <summary>
    /// Updates the row matching the selector, or creates it with a parameterless constructor first.
    /// </summary>
    ValueTask<(TEntity Entity, UpsertStatus Status)> Upsert(
        Expression<Func<TEntity, bool>> selectorPredicate,
        Action<TEntity> updater,
        Func<TEntity, bool>? predicate = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates the row with the key; a missing row is created by the factory and not updated.
    /// </summary>
    ValueTask<(TEntity Entity, UpsertStatus Status)> Upsert(
        TEntityId entityId,
        Func<TEntity> factory,
        Action<TEntity> updater,
        Func<TEntity, bool>? predicate,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates the row matching the selector; a missing row is created by the factory and not updated.
    /// </summary>
    ValueTask<(TEntity Entity, UpsertStatus Status)> Upsert(
        Expression<Func<TEntity, bool>> selectorPredicate,
        Func<TEntity> factory,
        Action<TEntity> updater,
        Func<TEntity, bool>? predicate = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the row with the key, or adds the factory's entity; Created tells which.
    /// </summary>
    ValueTask<(TEntity Entity, bool Created)> AddOrGet(
        TEntityId id,
        Func<TEntity> factory,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns the row matching the predicate, or adds the factory's entity; Created tells which.
    /// </summary>
    ValueTask<(TEntity Entity, bool Created)> AddOrGet(
        Expression<Func<TEntity, bool>> predicate,
        Func<TEntity> factory,
        CancellationToken cancellationToken);

    /// <summary>
    /// Adds the entity and saves.
    /// </summary>
    ValueTask<EntityEntry<TEntity>> Add(TEntity entity, CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds the entities and saves them at once.
    /// </summary>
    Task AddRange(IReadOnlyCollection<TEntity> entities, CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds the entity only when the predicate holds.
    /// </summary>
    ValueTask<(bool IsCondition, EntityEntry<TEntity>? Entry)> AddIf(
        TEntity entity,
        Func<TEntity, Task<bool>> predicate,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets properties of the matching rows in SQL; returns the count of rows changed.
    /// </summary>
    ValueTask<int> Update(
        Expression<Func<TEntity, bool>> predicate,
        Expression<Func<SetPropertyCalls<TEntity>, SetPropertyCalls<TEntity>>> setPropertyCalls,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs the updater on the locked row with the key and saves; throws when it is missing.
    /// </summary>
    ValueTask<TEntity> Update(TEntityId key, Action<TEntity> updater, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets properties of the row with the key in SQL; false when no row has it.
    /// </summary>
    ValueTask<bool> Update(
        TEntityId key,
        Expression<Func<SetPropertyCalls<TEntity>, SetPropertyCalls<TEntity>>> setPropertyCalls,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets properties of the rows with the keys in SQL; returns the count of rows changed.
    /// </summary>
    ValueTask<int> Update(
        IReadOnlyCollection<TEntityId> keys,
        Expression<Func<SetPropertyCalls<TEntity>, SetPropertyCalls<TEntity>>> setPropertyCalls,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs the updater on each matching row as it is read, then saves once.
    /// </summary>
    ValueTask UpdateForEach(
        Expression<Func<TEntity, bool>> expression,
        Action<TEntity> updater,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs the updater on every matching row and saves; returns the updated rows.
    /// </summary>
    ValueTask<IReadOnlyCollection<TEntity>> Update(
        Expression<Func<TEntity, bool>> expression,
        Action<TEntity> updater,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates the locked row with the key when the predicate holds.
    /// </summary>
    ValueTask<(bool IsCondition, bool IsUpdated)> UpdateIf(
        TEntityId key,
        Action<TEntity> updater,
        Func<TEntity, Task<bool>> predicate,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets properties of the row with the key in SQL, built by the factory.
    /// </summary>
    ValueTask<bool> Update(
        TEntityId key,
        Func<Expression<Func<SetPropertyCalls<TEntity>, SetPropertyCalls<TEntity>>>> setPropertyCalls,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Projects the row with the key; throws when it is missing.
    /// </summary>
    ValueTask<TProjection> GetById<TProjection>(
        TEntityId key,
        Expression<Func<TEntity, TProjection>> selector,
        CancellationToken cancellationToken);

    ValueTask<bool> IsExistId(TEntityId key, CancellationToken cancellationToken);

    /// <summary>
    /// Returns those of the ids that have a row.
    /// </summary>
    ValueTask<HashSet<TEntityId>> GetExistIds(IReadOnlyCollection<TEntityId> ids, CancellationToken cancellationToken);

    /// <summary>
    /// Returns the row with the key, or null.
    /// </summary>
    ValueTask<TEntity?> FindById(TEntityId key, CancellationToken cancellationToken);

    /// <summary>
    /// Returns the row with the key, or null, read at the isolation level with the lock mode.
    /// </summary>
    ValueTask<TEntity?> FindById(
        TEntityId key,
        IsolationLevel isolationLevel,
        SelectLockMode lockMode,
        CancellationToken cancellationToken);

    /// <summary>
    /// Projects the row with the key, or returns default.
    /// </summary>
    ValueTask<TProjection?> FindById<TProjection>(
        TEntityId key,
        Expression<Func<TEntity, TProjection>> selector,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns the row with the key; throws when it is missing.
    /// </summary>
    ValueTask<TEntity> GetById(TEntityId key, CancellationToken cancellationToken);

    Task<bool> Has(TEntityId key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns those of the ids that have a row.
    /// </summary>
    Task<HashSet<TEntityId>> Has(IReadOnlyCollection<TEntityId> ids, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the row with the key, or null, with the lock mode.
    /// </summary>
    Task<TEntity?> Get(TEntityId key, SelectLockMode lockMode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Projects the row with the key, or returns default.
    /// </summary>
    Task<TProjection?> Get<TProjection>(
        TEntityId key,
        Expression<Func<TEntity, TProjection>> selector,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the row with the key; throws when it is missing.
    /// </summary>
    Task<TEntity> GetOrThrow(TEntityId key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the row with the key with the lock mode; throws when it is missing.
    /// </summary>
    Task<TEntity> GetOrThrow(TEntityId key, SelectLockMode lockMode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the rows with the keys, with the lock mode; missing keys are skipped.
    /// </summary>
    Task<TEntity[]> GetMany(IReadOnlyCollection<TEntityId> keys, SelectLockMode lockMode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Streams the projected rows in order; opens its own transaction unless one is open, and
    /// commits it only after the last row.
    /// </summary>
    IAsyncEnumerable<TProjection> SearchStreamAsync<TProjection>(
        Func<IQueryable<TEntity>, IQueryable<TEntity>>? buildQuery,
        Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>>? orderBy,
        Expression<Func<TEntity, TProjection>> selector,
        IsolationLevel isolationLevel,
        SelectLockMode lockMode,
        CancellationToken cancellationToken);

    /// <summary>
    /// Deletes the row with the key; false when no row has it.
    /// </summary>
    ValueTask<bool> DeleteAsync(TEntityId key, CancellationToken cancellationToken);

    /// <summary>
    /// Deletes the rows with the keys; false when none was deleted.
    /// </summary>
    ValueTask<bool> DeleteManyAsync(IReadOnlyCollection<TEntityId> keys, CancellationToken cancellationToken);
}
