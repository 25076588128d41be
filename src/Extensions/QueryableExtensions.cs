using Melnolio.Common.Primitives.Pagination;

namespace Melnolio.Common.Infrastructure.DataBase.Extensions;

public static class QueryableExtensions
{
	/// <summary>
	/// Skips Offset rows and takes at most Limit.
	/// </summary>
	public static IQueryable<T> ApplyPaging<T>(this IQueryable<T> query, PagingQuery paging)
		=> query.Skip(paging.Offset).Take(paging.Limit);

	/// <summary>
	/// Casts the value to T.
	/// </summary>
	public static T As<T>(this object? value) => (T)value!;
}
