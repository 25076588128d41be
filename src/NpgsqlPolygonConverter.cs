/*
 * Stores an NpgsqlPolygon as a JSON array of coordinate objects, one per vertex in polygon order,
 * and rebuilds the polygon from that array on read.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NpgsqlTypes;
using Melnolio.Common.Primitives.Entity;

namespace Melnolio.Common.Infrastructure.DataBase;

public sealed class NpgsqlPolygonConverter : ValueConverter<NpgsqlPolygon, string>
{
    public NpgsqlPolygonConverter(ConverterMappingHints mappingHints)
        : base(v => ConvertToDatabase(v), v => ConvertFromDatabase(v), mappingHints)
    {
    }

    private static string ConvertToDatabase(NpgsqlPolygon polygon)
    {
        // An empty polygon is written as the literal [], which ConvertFromDatabase checks for
        // directly.
        if (polygon.Count == 0) return "[]";

        var points = new List<Point>();
        foreach (var point in polygon)
        {
            points.Add(new Point(point.X, point.Y));
        }

        return JsonSerializer.Serialize(points);
    }

    private static NpgsqlPolygon ConvertFromDatabase(string json)
    {
        if (string.IsNullOrWhiteSpace(json) || json == "[]")
            return new NpgsqlPolygon();

        var points = JsonSerializer.Deserialize<List<Point>>(json);
        // JSON null, [] and whitespace text all yield an empty polygon rather than a null value.
        if (points == null || points.Count == 0)
            return new NpgsqlPolygon();

        var npgsqlPoints = points.Select(p => new NpgsqlPoint(p.X, p.Y)).ToArray();
        return new NpgsqlPolygon(npgsqlPoints);
    }
}
