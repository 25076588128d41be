using System.Reflection;

namespace Melnolio.Common.Reflection;

public static class TypeExtensions
{
    /// <summary>
    /// Public instance properties, inherited ones included.
    /// </summary>
    public static IEnumerable<PropertyInfo> GetInstanceProperties(this Type type)
        => type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
}
