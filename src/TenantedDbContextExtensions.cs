using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Melnolio.Common.Infrastructure.DataBase.Repositories.Interceptors;
using Melnolio.Common.Primitives.Entity;
using Melnolio.Common.Primitives.Entity.Tenant;

namespace Melnolio.Common.Infrastructure.DataBase;

public static class TenantedDbContextExtensions
{
    /// <summary>
    /// PostgreSQL setting that holds the tenant of the current transaction.
    /// </summary>
    public const string TenantIdSessionSetting = "app.tenant_id";

    public static void AddTenantedDbContextBuilder(this IServiceCollection services)
    {
        // This open-generic registration applies the tenant filter interceptor to every entity
        // type's repository in the scope.
        services.AddScoped(typeof(IDbRepositoryInterceptor<>), typeof(TenantedQueryDbRepositoryInterceptor<>));
    }

    /// <summary>
    /// Sets the tenant setting for the current transaction; does nothing for a null id or a
    /// provider other than Npgsql.
    /// </summary>
    public static async Task SetTenantIdSessionContext(
        this DbContext dbContext,
        Guid? tenantId,
        CancellationToken cancellationToken)
    {
        if (tenantId is null || !dbContext.Database.IsNpgsql())
            return;

        await dbContext.Database.ExecuteSqlAsync(
            $"SELECT set_config({TenantIdSessionSetting}, {tenantId.Value.ToString()}, true)",
            cancellationToken);
    }

    /// <summary>
    /// The entity's tenant id, or null for an entity without a tenant.
    /// </summary>
    public static Guid? GetTenantId<TEntityId>(this IAbstractEntity<TEntityId> entity)
        => entity switch
        {
            ITenantedEntity tenanted => tenanted.TenantId,
            INullableTenantedEntity nullableTenanted => nullableTenanted.TenantId,
            _ => null,
        };
}
