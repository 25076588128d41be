/*
 * Contract for turning a query over TEntity into another query.
 */
namespace Melnolio.Common.Infrastructure.DataBase.Repositories.Interceptors;

public interface IDbRepositoryInterceptor<TEntity>
	where TEntity : class
{
	IQueryable<TEntity> InterceptQuery(IQueryable<TEntity> query);
}
