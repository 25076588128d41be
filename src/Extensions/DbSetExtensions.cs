/*
 * Applies pending EF Core migrations for TDbContext at startup. It resolves the context and its
 * logger from the provider and logs the already-applied migration names, then the pending ones. It
 * then runs MigrateAsync, calls SaveChangesAsync, and disposes the context in finally, whether or
 * not a step failed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Melnolio.Common.Infrastructure.DataBase.Extensions;

public static partial class DbSetExtensions
{
	public static async Task ApplyMigrations<TDbContext>(
		this IServiceProvider serviceProvider,
		CancellationToken cancellationToken)
		where TDbContext : BaseDbContext<TDbContext>
	{
		var logger = serviceProvider
			.GetRequiredService<ILogger<TDbContext>>();

		logger.LogInformation("Создаем DbContext<{TDbContext}>", typeof(TDbContext).Name);
		// The context is resolved before the try block, so a resolution failure throws without
		// reaching the dispose in finally.
		var dbContext = serviceProvider.GetRequiredService<TDbContext>();

		try
		{
			logger.LogInformation(
				"Получаем список примененных миграций к DbContext<{TDbContext}> (ProviderName: {ProviderName})",
				typeof(TDbContext).Name,
				dbContext.Database.ProviderName);

			IEnumerable<string> migrations = await dbContext.Database.GetAppliedMigrationsAsync(cancellationToken);
			foreach (var migration in migrations)
			{
				logger.LogInformation(
					"Миграция \"{MigrationName}\" уже была применена к DbContext<{TDbContext}>",
					migration,
					typeof(TDbContext).Name);
			}

			logger.LogInformation(
				"Получаем список ожидаемых миграций к DbContext<{TDbContext}>",
				typeof(TDbContext).Name);

			// The pending list is read before MigrateAsync, so the log shows what is about to run.
			// Read afterwards, it would already be empty.
			IEnumerable<string> pending = await dbContext.Database.GetPendingMigrationsAsync(cancellationToken);
			foreach (var migration in pending)
			{
				logger.LogInformation(
					"Миграция \"{MigrationName}\" будет применена к DbContext<{TDbContext}>",
					migration,
					typeof(TDbContext).Name);
			}

			logger.LogInformation(
				"Запускаем миграции для DbContext<{TDbContext}>",
				typeof(TDbContext).Name);

			// This is the step that changes the schema. If it throws, the success messages below
			// are not logged, and the exception propagates after disposal.
			await dbContext.Database.MigrateAsync(cancellationToken);

			logger.LogInformation(
				"Миграции для DbContext<{TDbContext}> были успешно применены",
				typeof(TDbContext).Name);

			await dbContext.SaveChangesAsync(cancellationToken);

			logger.LogInformation(
				"Миграции для DbContext<{TDbContext}> были успешно сохранены",
				typeof(TDbContext).Name);
		}
		finally
		{
			if (dbContext != null)
				await dbContext.DisposeAsync();
		}
	}
}
