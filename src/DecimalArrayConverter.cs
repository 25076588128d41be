/*
 * Stores decimal collections of type T as JSON text for Entity Framework. Serialize turns any
 * supported collection into nullable decimals, rounds each to four places and writes a JSON array.
 * Deserialize reads a nullable-decimal array and rebuilds the concrete type T asks for, dropping
 * null elements when T holds non-nullable decimals.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Melnolio.Common.Infrastructure.DataBase;

internal sealed class DecimalArrayConverter<T>()
    : ValueConverter<T, string>(v => Serialize(v),
        v => Deserialize(v))
    where T : class
{
    private static string Serialize(T value)
    {
        // A null collection is written as the JSON literal null, which Deserialize maps back to
        // null.
        if (value == null) return "null";

        // For example 1.23456 is stored as 1.2346, while null elements pass through unrounded.
        var rounded = AsReadOnlyDecimalCollection(value)
            .Select(x => x.HasValue ? Math.Round(x.Value, 4) : (decimal?)null);

        return JsonSerializer.Serialize(rounded);
    }

    private static T Deserialize(string value)
    {
        if (string.IsNullOrEmpty(value) || value == "null") return null;

        var parsed = JsonSerializer.Deserialize<decimal?[]>(value);
        if (parsed == null) return null;

        var clrType = typeof(T);

        if (clrType == typeof(decimal[])) return (T)(object)parsed.Where(x => x.HasValue).Select(x => x.Value).ToArray();
        if (clrType == typeof(decimal?[])) return (T)(object)parsed;
        if (clrType == typeof(List<decimal>)) return (T)(object)parsed.Where(x => x.HasValue).Select(x => x.Value).ToList();
        if (clrType == typeof(List<decimal?>)) return (T)(object)parsed.ToList();

        // Interface types such as IEnumerable<decimal> or IReadOnlyCollection<decimal?> reach this
        // point and receive a List, which implements each of them.
        var itemType = clrType.GenericTypeArguments.FirstOrDefault();
        if (itemType == typeof(decimal)) return (T)(object)parsed.Where(x => x.HasValue).Select(x => x.Value).ToList();
        if (itemType == typeof(decimal?)) return (T)(object)parsed.ToList();

        throw new InvalidOperationException($"Unsupported type {clrType} in DecimalArrayConverter");
    }

    private static IReadOnlyCollection<decimal?> AsReadOnlyDecimalCollection(object value)
    {
        return value switch
        {
            decimal[] array => array.Select(x => (decimal?)x).ToArray(),
            decimal?[] array => array,
            IEnumerable<decimal> enumerable => enumerable.Select(x => (decimal?)x).ToArray(),
            IEnumerable<decimal?> enumerable => enumerable.ToArray(),
            _ => throw new InvalidOperationException($"Unsupported type {value.GetType()} in DecimalArrayConverter")
        };
    }
}
