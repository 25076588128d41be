/*
 * Checks the library's converters directly, with no database. Each test writes a value through
 * ConvertToProvider and reads it back, including the empty and "null" inputs. The
 * decimal-collection converters are not constructed by hand: they are read from the model that
 * TestDb.Sqlite builds, so the test covers the mapping the model actually configures. The last two
 * tests cover the polygon extension conversions and the tenanted primary-key builders on a bare
 * ModelBuilder.
 */
using Melnolio.Common.Infrastructure.DataBase.Extensions;
using Melnolio.Common.Primitives.Entity;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using NpgsqlTypes;

namespace Melnolio.Common.Infrastructure.DataBase.Tests;

public class ConverterTests
{
    [Fact]
    public void Json_point_and_polygon_converters_write_and_read_back_with_their_empty_cases()
    {
        var json = new JsonbConverter<Dictionary<string, int>>();
        // The dictionary is written as compact JSON with no whitespace.
        Assert.Equal("{\"a\":1}", json.ConvertToProvider(new Dictionary<string, int> { ["a"] = 1 }));
        Assert.Equal(2, ((Dictionary<string, int>)json.ConvertFromProvider("{\"b\":2}")!)["b"]);

        var point = new NpgsqlPointConverter(null!);
        Assert.Equal(new NpgsqlPoint(1.5, -2), point.ConvertFromProvider(point.ConvertToProvider(new NpgsqlPoint(1.5, -2))));
        // Both an empty string and the text "null" read back as the point (0, 0).
        Assert.Equal(new NpgsqlPoint(0, 0), point.ConvertFromProvider(""));
        Assert.Equal(new NpgsqlPoint(0, 0), point.ConvertFromProvider("null"));

        var polygon = new NpgsqlPolygonConverter(null!);
        var triangle = new NpgsqlPolygon(new NpgsqlPoint(0, 0), new NpgsqlPoint(2, 0), new NpgsqlPoint(0, 3));
        Assert.Equal(triangle, (NpgsqlPolygon)polygon.ConvertFromProvider(polygon.ConvertToProvider(triangle))!);
        // An empty polygon is written as "[]". Both "[]" and "null" read back as an empty polygon.
        Assert.Equal("[]", polygon.ConvertToProvider(new NpgsqlPolygon()));
        Assert.Empty((NpgsqlPolygon)polygon.ConvertFromProvider("[]")!);
        Assert.Empty((NpgsqlPolygon)polygon.ConvertFromProvider("null")!);
    }

    [Fact]
    public void Date_time_offset_converters_store_utc()
    {
        var local = new DateTimeOffset(2026, 5, 1, 12, 0, 0, TimeSpan.FromHours(2));
        var converter = new DateTimeOffsetToDateTimeConverter();
        var stored = (DateTime)converter.ConvertToProvider(local)!;
        // 12:00 at an offset of +02:00 is stored as the UTC clock time 10:00.
        Assert.Equal(new DateTime(2026, 5, 1, 10, 0, 0), stored);
        // The value read back carries offset zero, which makes it UTC.
        Assert.Equal(TimeSpan.Zero, ((DateTimeOffset)converter.ConvertFromProvider(stored)!).Offset);

        var nullable = new NullableDateTimeOffsetToDateTimeConverter();
        Assert.Equal(stored, nullable.ConvertToProvider(local));
        Assert.Null(nullable.ConvertToProvider(null));
        // This equals local even though the offsets differ, because DateTimeOffset equality
        // compares instants. 10:00 UTC and 12:00 at +02:00 are the same instant.
        Assert.Equal(local, nullable.ConvertFromProvider(stored));
    }

    [Fact]
    public void Decimal_collections_are_rounded_to_four_places_and_nulls_kept_only_where_the_shape_allows()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        // The in-memory connection exists only to build the model. No rows are written.
        using var context = TestDb.Sqlite(connection);
        var customer = context.Model.FindEntityType(typeof(Customer))!;
        var scores = customer.FindProperty(nameof(Customer.Scores))!.GetValueConverter()!;
        var weights = customer.FindProperty(nameof(Customer.Weights))!.GetValueConverter()!;

        // 1.23456 is rounded to four places, giving 1.2346. The value 2m is written as "2".
        Assert.Equal("[1.2346,2]", scores.ConvertToProvider(new[] { 1.23456m, 2m }));
        // An array of non-nullable decimals drops the null, so [1,null,2] reads back as [1,2].
        Assert.Equal(new[] { 1m, 2m }, scores.ConvertFromProvider("[1,null,2]"));
        Assert.Null(scores.ConvertFromProvider("null"));
        // A list of nullable decimals keeps the null in its position.
        Assert.Equal(new List<decimal?> { 1m, null }, weights.ConvertFromProvider("[1,null]"));
        Assert.Equal("[null,0.5]", weights.ConvertToProvider(new List<decimal?> { null, 0.5m }));
    }

    [Fact]
    public void Polygon_extensions_convert_both_ways_in_order()
    {
        var polygon = new Polygon([new Point(1, 2), new Point(3, 4), new Point(5, 6)]);
        var npgsql = polygon.ToPolygon();
        // The points keep their order in both directions.
        Assert.Equal([new NpgsqlPoint(1, 2), new NpgsqlPoint(3, 4), new NpgsqlPoint(5, 6)], npgsql);
        Assert.Equal(polygon.Points, npgsql.ToPolygon().Points);
        Assert.Empty(new NpgsqlPolygon().ToPolygon().Points);
    }

    [Fact]
    public void Tenanted_primary_key_builders_on_the_entity_builder()
    {
        var builder = new ModelBuilder();
        builder.Entity<Warehouse>().HasTenantedPrimaryKey<Guid, Warehouse>();
        builder.Entity<Tag>().HasNullableTenantedPrimaryKey<long, Tag>();

        // The tenanted key is the composite (TenantId, Id), with TenantId first. The nullable
        // variant leaves the key as Id alone.
        Assert.Equal(["TenantId", "Id"], builder.Model.FindEntityType(typeof(Warehouse))!.FindPrimaryKey()!.Properties.Select(p => p.Name));
        Assert.Equal(["Id"], builder.Model.FindEntityType(typeof(Tag))!.FindPrimaryKey()!.Properties.Select(p => p.Name));
    }
}
