namespace Melnolio.Common.Primitives.Pagination;

/// <summary>
/// A page by key: the rows after LastSeenId in the given order, at most Limit of them.
/// </summary>
public record KeySetPaginationQuery<TId>
{
    public const int MaxLimit = 1000;

    public TId? LastSeenId { get; init; }

    public OrderDirection Order { get; init; }

    public int Limit { get; init; }

    /// <summary>
    /// Returns a copy whose Limit is clamped to 1..MaxLimit.
    /// </summary>
    public KeySetPaginationQuery<TId> Normalize()
        => this with { Limit = Math.Clamp(Limit, 1, MaxLimit) };
}

/// <summary>
/// NextCursor is the last id of a full page, or default when there is no next page.
/// </summary>
public class KeySetPaginationResult<TId>
{
    public int Limit { get; init; }

    public OrderDirection Order { get; init; }

    public TId? NextCursor { get; init; }
}

public record MaterializedPaginationResult<TId, TEntity>(
    ICollection<TEntity> Items,
    KeySetPaginationResult<TId> Pagination);
