/*
 * Adjusts a built EF Core model for storage. Decimals become REAL columns, and decimal
 * collections, polygons and points become text through the JSON converters. Columns typed jsonb
 * are retyped as TEXT, DateTimeOffset properties get converters, and NpgsqlTsVector properties are
 * dropped. Each method walks only the entity types already in the model when it is called, so it
 * must run after those entities are configured, and AddJsonbToTextConverter sees only column types
 * set before it runs.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NpgsqlTypes;
#pragma warning disable EF1001

namespace Melnolio.Common.Infrastructure.DataBase;

internal static class NpgsqlPolygonConverterExtensions
{
    public static void AddDecimalToDoubleConverter(this ModelBuilder modelBuilder)
    {
        // The entity list is taken once and reused by both passes below.
        var entityTypes = modelBuilder.Model.GetEntityTypes().ToArray();
        foreach (var entityType in entityTypes)
        foreach (var property in entityType.GetProperties())
            if (property.ClrType == typeof(decimal) ||
                property.ClrType == typeof(decimal?))
            {
                property.SetValueConverter(new DecimalToDoubleConverter());
                property.SetColumnType("REAL");
            }

        // Конвертация decimal[] и List<decimal?> в string (JSON) для всех сущностей
        foreach (var entityType in entityTypes)
        {
            var clrType = entityType.ClrType;
            if (clrType == null) continue;

            // Collection properties are found by reflecting over public instance CLR properties
            // rather than the model's property list, and Property(name) below maps each one by
            // name.
            var properties = clrType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => IsDecimalArrayType(p.PropertyType))
                .ToArray();

            foreach (var property in properties)
            {
                var propertyBuilder = modelBuilder.Entity(clrType).Property(property.Name);
                // The converter is closed over the property's own type, so Deserialize rebuilds
                // exactly that type; for example a List<decimal?> property gets
                // DecimalArrayConverter<List<decimal?>>.
                var converterType = typeof(DecimalArrayConverter<>).MakeGenericType(property.PropertyType);
                var converter = Activator.CreateInstance(converterType) as ValueConverter
                    ?? throw new ArgumentNullException($"Unsupported type {clrType} in DecimalArrayConverter");
                propertyBuilder.HasConversion(converter).HasColumnType("TEXT");
            }
        }
    }

    private static bool IsDecimalArrayType(Type type)
    {
        if (type == typeof(decimal[]) || type == typeof(decimal?[]))
            return true;

        if (type.IsGenericType)
        {
            var genericType = type.GetGenericTypeDefinition();
            // A generic type always has at least one type argument, so index 0 exists; only the
            // first argument is inspected.
            var elementType = type.GetGenericArguments()[0];

            var collectionTypes = new[]
            {
                typeof(List<>),
                typeof(IList<>),
                typeof(ICollection<>),
                typeof(IReadOnlyCollection<>),
                typeof(IEnumerable<>)
            };

            // For example IReadOnlyCollection<decimal?> and List<decimal> match, while
            // HashSet<decimal> and List<double> do not.
            if (collectionTypes.Contains(genericType) &&
                (elementType == typeof(decimal) || elementType == typeof(decimal?)))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Besides mapping polygons, this also removes every NpgsqlTsVector property from the model,
    /// shadow ones included, so those columns are neither read nor written.
    /// </summary>
    public static void AddNpgsqlPolygonConverter(this ModelBuilder modelBuilder)
    {
        // One converter instance with no mapping hints is shared by every polygon property.
        var converter = new NpgsqlPolygonConverter(null);

        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            var clrType = entityType.ClrType;
            
            // Union merges the CLR names with the model's property names and removes duplicates,
            // so each name is ignored once.
            var vectorPropertyNames = entityType.ClrType.GetProperties()
                .Where(p => p.PropertyType == typeof(NpgsqlTsVector))
                .Select(p => p.Name)
                .Union(entityType.GetProperties().Where(p => p.ClrType == typeof(NpgsqlTsVector)).Select(p => p.Name))
                .ToArray();
            
            foreach (var propertyName in vectorPropertyNames)
            {
                modelBuilder.Entity(entityType.ClrType)
                    .Ignore(propertyName);
            }

            // Находим все свойства типа NpgsqlPolygon
            var polygonProperties = clrType.GetProperties()
                .Where(p => p.PropertyType == typeof(NpgsqlPolygon));

            foreach (var property in polygonProperties)
            {
                modelBuilder.Entity(clrType)
                    .Property(property.Name)
                    .HasConversion(converter)
                    .HasColumnType("text"); // Хранить как text
            }
        }
    }

    public static void AddNpgsqlPointConverter(this ModelBuilder modelBuilder)
    {
        // As with polygons, one converter without mapping hints serves every NpgsqlPoint property,
        // and each is stored in a text column.
        var converter = new NpgsqlPointConverter(null);

        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            var clrType = entityType.ClrType;

            var properties = clrType.GetProperties()
                .Where(p => p.PropertyType == typeof(NpgsqlPoint));

            foreach (var property in properties)
                modelBuilder.Entity(clrType)
                    .Property(property.Name)
                    .HasConversion(converter)
                    .HasColumnType("text");
        }
    }
    
    public static void AddJsonbToTextConverter(this ModelBuilder modelBuilder)
    {
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            foreach (var property in entityType.GetProperties())
            {
                // Only the column type changes and no converter is set. The comparison ignores
                // case, so JSONB also matches, and properties with no column type are left alone.
                if (string.Equals(property.GetColumnType(), "jsonb", StringComparison.OrdinalIgnoreCase))
                {
                    property.SetColumnType("TEXT");
                }
            }
        }
    }
    
    public static void AddDateTimeOffsetToDateTimeConverter(this ModelBuilder modelBuilder)
    {
        // Non-nullable and nullable properties need separate converter types, so one instance of
        // each is created and shared by all matching properties.
        var converter = new DateTimeOffsetToDateTimeConverter();
        var nullableConverter = new NullableDateTimeOffsetToDateTimeConverter();

        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            foreach (var property in entityType.GetProperties())
            {
                if (property.ClrType == typeof(DateTimeOffset))
                {
                    property.SetValueConverter(converter);
                }
                else if (property.ClrType == typeof(DateTimeOffset?))
                {
                    property.SetValueConverter(nullableConverter);
                }
            }
        }
    }
}
