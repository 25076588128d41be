/*
 * Checks the paging helpers against stored orders. Offset paging is covered by Filter,
 * RetrieveAsync and Search, each with and without a row lock. Keyset paging is covered by
 * GetAllByQueryAsMaterialized, and range filtering by WhereInRange. A PagingQuery(skip, take)
 * skips its first number of rows and takes its second: PagingQuery(4, 2) over five rows returns
 * only the fifth. When the main ordering ties, Id is used as an ascending tie-breaker. The
 * expected pages are built from that rule.
 */
using Melnolio.Common.Domain.DataBase.Enums;
using Melnolio.Common.Infrastructure.DataBase.Extensions;
using Melnolio.Common.Primitives.Pagination;
using Melnolio.Common.Primitives.Ranges;
using Microsoft.EntityFrameworkCore;
using static Melnolio.Common.Infrastructure.DataBase.Tests.WriteTests;

namespace Melnolio.Common.Infrastructure.DataBase.Tests;

public class PagingTests
{
    [Theory]
    [InlineData(SelectLockMode.None)]
    [InlineData(SelectLockMode.Update)]
    public async Task Filter_and_RetrieveAsync_page_with_the_total_and_Id_as_tie_break(SelectLockMode lockMode)
    {
        await using var db = await TestDb.Create();
        var (scope, orders) = db.Orders();
        await using var _ = scope;
        // Orders o0 to o3 have amount 1, and o4 has amount 2.
        var rows = Enumerable.Range(0, 5).Select(i => NewOrder("o" + i, i < 4 ? 1 : 2)).ToArray();
        await orders.AddRange(rows);
        // The amount-1 ids are sorted by their text form so that they match the Id tie-break order
        // on the server.
        var byId = rows.Where(o => o.Amount == 1).Select(o => o.Id).OrderBy(id => id.ToString()).ToArray();
        var paging = new PagingQuery(1, 2);

        var page = await orders.Filter(paging, q => q.Where(o => o.Amount == 1), q => q.OrderBy(o => o.Amount), lockMode, default);
        Assert.Equal((4, paging), (page.TotalCount, page.Paging));
        // All four candidates have amount 1, so only the Id tie-break orders them. Skipping 1 and
        // taking 2 gives byId[1] and byId[2].
        Assert.Equal(byId[1..3], page.Items.Select(o => o.Id));

        var projected = await orders.Filter(paging, q => q, q => q.OrderByDescending(o => o.Amount), o => o.Code, lockMode, default);
        Assert.Equal(5, projected.TotalCount);
        // In descending order o4 comes first, then the amount-1 rows by ascending Id. Skipping 1
        // and taking 2 gives byId[0] and byId[1], so the last item is byId[1]'s code.
        Assert.Equal(rows.Single(o => o.Id == byId[1]).Code, projected.Items.Last());

        var retrieved = await orders.RetrieveAsync(q => q.Where(o => o.Amount == 1), q => q.OrderBy(o => o.Amount), paging, lockMode, default);
        Assert.Equal(4, retrieved.TotalCount);
        Assert.Equal(byId[1..3], retrieved.Items.Select(o => o.Id));
        var codes = await orders.RetrieveAsync(q => q, q => q.OrderBy(o => o.Amount), new PagingQuery(4, 2), lockMode, o => o.Code, default);
        // Skipping 4 of five rows leaves only o4.
        Assert.Equal(["o4"], codes.Items);

        Assert.Equal(["o4", "o3"], (await orders.Search(q => q.Where(o => o.Code != "o0"), q => q.OrderByDescending(o => o.Code), lockMode, default))
            .Select(o => o.Code).Take(2));
        Assert.Equal(5, (await orders.Search(q => q, q => q.OrderBy(o => o.Code), o => o.Id, lockMode, default)).Count);
    }

    [Fact]
    public async Task Keyset_pages_follow_the_cursor_in_both_directions()
    {
        await using var db = await TestDb.Create();
        await using var scope = db.Scope();
        var customers = (CustomerRepository)db.Get<ICustomerRepository>(scope);
        await customers.AddRange(Enumerable.Range(1, 5).Select(i => new Customer { Name = "c" + i }).ToArray());

        async Task<int[][]> Pages(OrderDirection order)
        {
            var pages = new List<int[]>();
            var query = new KeySetPaginationQuery<int> { Order = order, Limit = 2 };
            do
            {
                var result = await customers.GetAllByQueryAsMaterialized(query);
                pages.Add(result.Items.Select(c => c.Id).ToArray());
                // The next query continues from the returned cursor. A cursor of 0, the default,
                // ends the loop.
                query = query with { LastSeenId = result.Pagination.NextCursor };
            } while (query.LastSeenId != 0);
            return pages.ToArray();
        }

        Assert.Equal([[1, 2], [3, 4], [5]], await Pages(OrderDirection.Asc));
        Assert.Equal([[5, 4], [3, 2], [1]], await Pages(OrderDirection.Desc));
        // A limit of zero still returns exactly one row.
        Assert.Single(await customers.GetAllByQueryAsMaterialized(new KeySetPaginationQuery<int> { Limit = 0 }) is var one ? one.Items : []);
        Assert.Equal([5, 4, 3], (await customers.GetAllByQueryAsReadonly(new KeySetPaginationQuery<int> { Order = OrderDirection.Desc, Limit = 3 })).Select(c => c.Id));
    }

    [Fact]
    public async Task WhereInRange_applies_both_or_only_the_given_bounds()
    {
        await using var db = await TestDb.Create();
        var (scope, orders) = db.Orders();
        await using var _ = scope;
        var day = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Order i has amount i and is due i days after the start day.
        await orders.AddRange(Enumerable.Range(1, 5).Select(i => new Order { TenantId = Tenant, Code = "o" + i, Amount = i, DueAt = day.AddDays(i) }).ToArray());
        var context = db.Get<ShopDbContext>(scope);

        // Both bounds are inclusive by default, so amounts 2 to 4 match.
        Assert.Equal([2m, 3m, 4m], context.Orders.WhereInRange(o => o.Amount, new Range<decimal> { Begin = 2, End = 4 }).Select(o => o.Amount).Order());
        // With strict comparisons on both ends, only 3 lies between 2 and 4.
        Assert.Equal([3m], context.Orders.WhereInRange(o => o.Amount, new Range<decimal> { Begin = 2, End = 4 },
            RangeExtensions.GreaterComparison.GreaterThan, RangeExtensions.LessComparison.LessThan).Select(o => o.Amount));
        // Only End is set, so the query keeps orders due on or before day 2, which are amounts 1
        // and 2.
        var upTo = context.Orders.WhereInRange(o => o.DueAt, new NullableRange<DateTime> { End = day.AddDays(2) });
        Assert.Equal([1m, 2m], upTo.Select(o => o.Amount).Order());
        // The WHERE text contains no literal date. The missing begin bound adds no comparison
        // against a date literal.
        Assert.DoesNotContain("2026", upTo.ToQueryString().Split("WHERE")[1]);
        // A null range applies no filter, so all five rows count.
        Assert.Equal(5, context.Orders.WhereInRange(o => o.Amount, (Range<decimal>?)null).Count());
    }
}
