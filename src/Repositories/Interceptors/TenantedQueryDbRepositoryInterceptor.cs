using Microsoft.EntityFrameworkCore;
using Melnolio.Common.Primitives.Entity.Tenant;

namespace Melnolio.Common.Infrastructure.DataBase.Repositories.Interceptors;

/// <summary>
/// The tenant of the current request; registered by the library's caller.
/// </summary>
public interface ITenantContext
{
	Guid TenantId { get; }
}

/// <summary>
/// Keeps only the current tenant's rows of tenanted entities; other entities pass untouched.
/// </summary>
public class TenantedQueryDbRepositoryInterceptor<TEntity>(ITenantContext tenantContext)
	: IDbRepositoryInterceptor<TEntity>
	where TEntity : class
{
	public IQueryable<TEntity> InterceptQuery(IQueryable<TEntity> query)
	{
		var tenantId = tenantContext.TenantId;

		if (typeof(ITenantedEntity).IsAssignableFrom(typeof(TEntity)))
			return query.Where(entity => EF.Property<Guid>(entity, nameof(ITenantedEntity.TenantId)) == tenantId);

		if (typeof(INullableTenantedEntity).IsAssignableFrom(typeof(TEntity)))
			return query.Where(entity => EF.Property<Guid?>(entity, nameof(INullableTenantedEntity.TenantId)) == tenantId);

		return query;
	}
}
