using Microsoft.EntityFrameworkCore;
using Melnolio.Common.Infrastructure.DataBase.Repositories.Interceptors;

namespace Melnolio.Common.Infrastructure.DataBase.Repositories;

/// <summary>
/// What a repository is built from: the scoped context and the entity's query interceptors.
/// </summary>
public class DbRepositoryConstructor<TDbContext, TEntity>
    where TDbContext : DbContext
    where TEntity : class
{
    public required TDbContext DbContext { get; init; }

    public required IReadOnlyCollection<IDbRepositoryInterceptor<TEntity>> Interceptors { get; init; }
}
