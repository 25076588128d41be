/*
 * Registers a PostgreSQL-backed DbContext and its repositories in dependency injection.
 * AddApplicationDbContext checks the connection string and schema, configures the context, and
 * then calls AddUnitOfWork. As a result IBaseDbContext resolves to the same scoped context
 * instance that AddDbRepository hands to each repository's constructor bag.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;
using Melnolio.Common.Application.DataBase;
using Melnolio.Common.Infrastructure.DataBase.Interceptors;
using Melnolio.Common.Infrastructure.DataBase.Repositories;
using Melnolio.Common.Infrastructure.DataBase.Repositories.Interceptors;

namespace Melnolio.Common.Infrastructure.DataBase;

public static class ServiceExtensions
{
    public static IServiceCollection AddApplicationDbContext<TDbContext>(this IServiceCollection services,
        IConfiguration configuration, Action<IServiceProvider, DbContextOptionsBuilder>? configureDbContextBuilder = null)
        where TDbContext : BaseDbContext<TDbContext>
    {
        var dbContextAssemblyName = typeof(TDbContext).Assembly.GetName().Name;
        var schemeName = BaseDbContext.GetDbContextScheme<TDbContext>();
        var connectionString = configuration.GetConnectionStringForDbContext<TDbContext>();

        // A missing or whitespace-only connection string or schema name stops registration with
        // ArgumentNullException before anything is added.
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new ArgumentNullException(nameof(connectionString),
                $"Missed connection string for {BaseDbContext.GetDbContextName<TDbContext>()} (PostgreSQL)");

        if (string.IsNullOrWhiteSpace(schemeName))
            throw new ArgumentNullException(nameof(schemeName),
                $"Invalid scheme name for {BaseDbContext.GetDbContextName<TDbContext>()}");

        // The data source is built once at registration, outside the options lambda, so every
        // context instance shares one connection pool; EnableDynamicJson lets it map arbitrary
        // types to JSON columns.
        var dataSourceBuilder = new NpgsqlDataSourceBuilder(connectionString);
        dataSourceBuilder.EnableDynamicJson();
        var dataSource = dataSourceBuilder.Build();
        
        services.AddDbContext<TDbContext>((sp, builder) =>
        {
            builder.EnableDetailedErrors(true);
            builder.EnableThreadSafetyChecks(false);
            builder.EnableServiceProviderCaching(true);
            // Parameter values appear in logs only in the Development environment, and this stays
            // off when no IHostEnvironment is registered.
            builder.EnableSensitiveDataLogging(sp.GetService<IHostEnvironment>()?.IsDevelopment() ?? false);
            builder.ConfigureWarnings(warnings =>
                warnings.Log((RelationalEventId.CommandExecuted, LogLevel.Debug)));

            builder.UseNpgsql(dataSource, options =>
            {
                // With relational nulls off, EF adds null checks so that comparisons in queries
                // follow C# null semantics.
                options.UseRelationalNulls(false);
                // The migrations history table lives in the context's own schema, and migrations
                // are looked up in the assembly that declares TDbContext.
                options.MigrationsHistoryTable(BaseDbContext.MigrationsHistoryTable, schemeName);
                options.MigrationsAssembly(dbContextAssemblyName);
            });

            builder.AddInterceptors(new SelectForUpdateCommandInterceptor());
            builder.AddInterceptors(new EntityVersioningInterceptor());

            // The caller's callback runs last, so it can override any option set above.
            configureDbContextBuilder?.Invoke(sp, builder);
        });

        services.AddUnitOfWork<TDbContext>();
        return services;
    }

    public static IServiceCollection AddDbRepository<TDbRepository, TDbRepositoryImplementation, TDbContext, TEntity>(
        this IServiceCollection services)
        where TDbRepository : class
        where TDbRepositoryImplementation : class, TDbRepository
        where TDbContext : BaseDbContext<TDbContext>
        where TEntity : class
    {
        // The constructor bag gets the scope's context and every registered
        // IDbRepositoryInterceptor<TEntity>, such as the tenanted interceptor that
        // AddTenantedDbContextBuilder adds for all entity types.
        services.AddScoped<DbRepositoryConstructor<TDbContext, TEntity>>(provider => new DbRepositoryConstructor<TDbContext, TEntity>
        {
            DbContext = provider.GetRequiredService<TDbContext>(),
            Interceptors = provider.GetServices<IDbRepositoryInterceptor<TEntity>>().ToList()
        });

        services.AddScoped<TDbRepository, TDbRepositoryImplementation>();

        return services;
    }

    /// <summary>
    /// Registers IBaseDbContext as scoped, resolved to the scope's TDbContext instance.
    /// </summary>
    public static IServiceCollection AddUnitOfWork<TDbContext>(this IServiceCollection services)
        where TDbContext : BaseDbContext<TDbContext>
    {
        services.AddScoped<IBaseDbContext>(provider => provider.GetRequiredService<TDbContext>());
        return services;
    }
}
