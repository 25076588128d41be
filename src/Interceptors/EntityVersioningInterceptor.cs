using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Melnolio.Common.Primitives.Entity;

namespace Melnolio.Common.Infrastructure.DataBase.Interceptors;

/// <summary>
/// Raises Version by one on each modified versioned entity before a save. The original value
/// stays the concurrency check, so saving a stale copy fails.
/// </summary>
public class EntityVersioningInterceptor : SaveChangesInterceptor
{
	public override InterceptionResult<int> SavingChanges(
		DbContextEventData eventData,
		InterceptionResult<int> result)
	{
		IncrementVersions(eventData.Context);
		return result;
	}

	public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
		DbContextEventData eventData,
		InterceptionResult<int> result,
		CancellationToken cancellationToken = default)
	{
		IncrementVersions(eventData.Context);
		return ValueTask.FromResult(result);
	}

	private static void IncrementVersions(DbContext? context)
	{
		if (context is null)
			return;

		// Interceptors run before SaveChanges detects changes, so detect them here first.
		context.ChangeTracker.DetectChanges();

		foreach (var entry in context.ChangeTracker.Entries<IHasVersionEntity>())
		{
			if (entry.State == EntityState.Modified)
				entry.Entity.Version = entry.Property(e => e.Version).OriginalValue + 1;
		}
	}
}
