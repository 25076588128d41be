/*
 * The field _entities carries entities from the hook that runs before a save to the hook that runs
 * after it. SavingChanges collects the entities that have events. SavedChanges dispatches those
 * events, and SaveChangesFailed discards them. Each save must therefore reach either its saved
 * hook or its failed hook before the next save collects. The sync and async hook pairs share the
 * same two private helpers.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Melnolio.Common.Domain;
using Melnolio.Common.Infrastructure.DataBase.DomainEvents;

namespace Melnolio.Common.Infrastructure.DataBase.Interceptors;

/// <summary>
/// Hands the domain events of the entities in a save to the dispatcher once the save has
/// succeeded, and clears them from the entities. A failed save dispatches nothing.
/// </summary>
public class DomainEventDispatchInterceptor(IDomainEventDispatcher dispatcher) : SaveChangesInterceptor
{
	/// <summary>
	/// This field is an empty array, never null, whenever no save is in flight.
	/// </summary>
	private IHasDomainEvents[] _entities = [];

	public override InterceptionResult<int> SavingChanges(
		DbContextEventData eventData,
		InterceptionResult<int> result)
	{
		CollectEntities(eventData.Context);
		return result;
	}

	public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
		DbContextEventData eventData,
		InterceptionResult<int> result,
		CancellationToken cancellationToken = default)
	{
		CollectEntities(eventData.Context);
		return ValueTask.FromResult(result);
	}

	public override int SavedChanges(SaveChangesCompletedEventData eventData, int result)
	{
		// The synchronous hook blocks until the dispatch completes and passes no cancellation
		// token.
		DispatchAsync(CancellationToken.None).GetAwaiter().GetResult();
		return result;
	}

	public override async ValueTask<int> SavedChangesAsync(
		SaveChangesCompletedEventData eventData,
		int result,
		CancellationToken cancellationToken = default)
	{
		await DispatchAsync(cancellationToken);
		return result;
	}

	public override void SaveChangesFailed(DbContextErrorEventData eventData)
		=> _entities = [];

	public override Task SaveChangesFailedAsync(
		DbContextErrorEventData eventData,
		CancellationToken cancellationToken = default)
	{
		_entities = [];
		return Task.CompletedTask;
	}

	private void CollectEntities(DbContext? context)
	{
		// Taken before the save, while deleted entities are still tracked.
		_entities = context?.ChangeTracker.Entries<IHasDomainEvents>()
			.Select(entry => entry.Entity)
			.Where(entity => entity.DomainEvents.Count > 0)
			.ToArray() ?? [];
	}

	private async Task DispatchAsync(CancellationToken cancellationToken)
	{
		// The field is reset before dispatching. A dispatcher that throws therefore leaves nothing
		// pending for the next save.
		var entities = _entities;
		_entities = [];

		// Events are copied into an array before the entities are cleared. A lazy SelectMany would
		// read the lists only after they were emptied.
		var events = entities.SelectMany(entity => entity.DomainEvents).ToArray();
		foreach (var entity in entities)
			entity.ClearDomainEvents();

		// The dispatcher is called only when at least one event exists.
		if (events.Length > 0)
			await dispatcher.Dispatch(events, cancellationToken);
	}
}
