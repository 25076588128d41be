namespace Melnolio.Common.Primitives.Pagination;

/// <summary>
/// A page by offset: skips Offset rows and takes at most Limit.
/// </summary>
public record PagingQuery(int Offset, int Limit);

/// <summary>
/// One page of items with the total count of the filtered rows.
/// </summary>
public record PagingResult<T>(int TotalCount, IReadOnlyCollection<T> Items, PagingQuery Paging);

public enum OrderDirection
{
    Asc,
    Desc,
}
