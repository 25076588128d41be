using Microsoft.Extensions.DependencyInjection;
using Melnolio.Common.Infrastructure.DataBase.Repositories.Interceptors;

namespace Melnolio.Common.Infrastructure.DataBase;

public static class TenantedDbContextExtensions
{
    public static void AddTenantedDbContextBuilder(this IServiceCollection services)
    {
        // This open-generic registration applies the tenant filter interceptor to every entity
        // type's repository in the scope.
        services.AddScoped(typeof(IDbRepositoryInterceptor<>), typeof(TenantedQueryDbRepositoryInterceptor<>));
    }
}
