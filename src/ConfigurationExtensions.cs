using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Melnolio.Common.Infrastructure.DataBase;

public static class ConfigurationExtensions
{
    /// <summary>
    /// Retrieves a connection string from the configuration for a specific DbContext type or returns a default connection string.
    /// </summary>
    /// <typeparam name="TDbContext">The type of the database context.</typeparam>
    /// <param name="configuration">The configuration object.</param>
    /// <returns>The connection string.</returns>
    /// <remarks>
    /// The method prioritizes retrieving a connection string specific to the provided <typeparamref name="TDbContext"/> type.
    /// If a specific connection string is not found, it falls back to retrieving the "DbContext" connection string.
    /// </remarks>
    public static string GetConnectionStringForDbContext<TDbContext>(this IConfiguration configuration)
        where TDbContext : DbContext
    {
        // The context's full type name is the connection string key, for example "SalesDbContext".
        var connectionStringName = BaseDbContext.GetDbContextName<TDbContext>();
        // The fallback is marked with ! but is not checked, so if neither key is set the result is
        // null.
        return configuration.GetConnectionString(connectionStringName)
               ?? configuration.GetConnectionString("DbContext")!;
    }
}
