/*
 * Stores an NpgsqlPoint as a JSON object built from its X and Y coordinates, and rebuilds the
 * point on read.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NpgsqlTypes;
using Melnolio.Common.Primitives.Entity;

namespace Melnolio.Common.Infrastructure.DataBase;

public sealed class NpgsqlPointConverter : ValueConverter<NpgsqlPoint, string>
{
    public NpgsqlPointConverter(ConverterMappingHints mappingHints)
        : base(v => ConvertToDatabase(v), v => ConvertFromDatabase(v), mappingHints)
    {
    }

    private static string ConvertToDatabase(NpgsqlPoint point)
    {
        return JsonSerializer.Serialize(new Point(point.X, point.Y));
    }

    private static NpgsqlPoint ConvertFromDatabase(string json)
    {
        // Empty or whitespace text and a JSON null both read back as the origin (0, 0), so an
        // unset point cannot be told apart from a stored origin.
        if (string.IsNullOrWhiteSpace(json))
            return new NpgsqlPoint(0, 0);

        var storedPoint = JsonSerializer.Deserialize<Point?>(json);
        return storedPoint.HasValue
            ? new NpgsqlPoint(storedPoint.Value.X, storedPoint.Value.Y)
            : new NpgsqlPoint(0, 0);
    }
}
