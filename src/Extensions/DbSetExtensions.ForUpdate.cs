/*
 * Marks a query for row locking by attaching a tag built by
 * SelectForUpdateCommandInterceptor.GetTag. The lock mode travels only as that tag. All overloads
 * funnel into the two SelectLockMode overloads.
 */
using Microsoft.EntityFrameworkCore;
using Melnolio.Common.Domain.DataBase.Enums;
using Melnolio.Common.Infrastructure.DataBase.Interceptors;

namespace Melnolio.Common.Infrastructure.DataBase.Extensions;

public static partial class DbSetExtensions
{
	public static IQueryable<T> ForUpdate<T>(
		this IQueryable<T> queryable)
		=> queryable.ForUpdate(SelectLockMode.Update);

	public static IQueryable<T> ForUpdate<T>(
		this DbSet<T> queryable)
		where T : class
		=> queryable.ForUpdate(SelectLockMode.Update);

	/// <summary>
	/// true maps to SelectLockMode.Update, and false maps to None, which returns the query
	/// unchanged.
	/// </summary>
	public static IQueryable<T> ForUpdate<T>(
		this IQueryable<T> queryable,
		bool lockForUpdate)
		=> queryable.ForUpdate(lockForUpdate
			? SelectLockMode.Update
			: SelectLockMode.None
		);

	public static IQueryable<T> ForUpdate<T>(
		this DbSet<T> queryable,
		bool lockForUpdate)
		where T : class
		=> queryable.ForUpdate(lockForUpdate
			? SelectLockMode.Update
			: SelectLockMode.None
		);

	/// <summary>
	/// None returns the same query with no tag. Any other mode adds TagWith's SQL comment carrying
	/// the mode's tag text.
	/// </summary>
	public static IQueryable<T> ForUpdate<T>(
		this IQueryable<T> queryable,
		SelectLockMode lockMode)
		=> lockMode is SelectLockMode.None
			? queryable
			: queryable
				.TagWith(SelectForUpdateCommandInterceptor.GetTag(lockMode));

	public static IQueryable<T> ForUpdate<T>(
		this DbSet<T> queryable,
		SelectLockMode lockMode)
		where T : class
		=> lockMode is SelectLockMode.None
			? queryable
			: queryable
				.TagWith(SelectForUpdateCommandInterceptor.GetTag(lockMode));
}
