using System.Linq.Expressions;

namespace Melnolio.Common.Reflection;

public static class ExpressionBuilder
{
    public enum Operator
    {
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual,
    }

    /// <summary>
    /// Builds a predicate comparing the property with the value, converted to the property's type.
    /// The value is captured in a closure, so a query provider sends it as a parameter.
    /// </summary>
    public static Expression<Func<TEntity, bool>> Build<TEntity, TProperty, TValue>(
        Expression<Func<TEntity, TProperty>> property,
        Operator op,
        TValue value)
    {
        var targetType = Nullable.GetUnderlyingType(typeof(TProperty)) ?? typeof(TProperty);
        var converted = (TProperty)(value is null || value.GetType() == targetType
            ? (object?)value
            : Convert.ChangeType(value, targetType))!;
        Expression<Func<TProperty>> closure = () => converted;

        var body = op switch
        {
            Operator.GreaterThan => Expression.GreaterThan(property.Body, closure.Body),
            Operator.GreaterThanOrEqual => Expression.GreaterThanOrEqual(property.Body, closure.Body),
            Operator.LessThan => Expression.LessThan(property.Body, closure.Body),
            Operator.LessThanOrEqual => Expression.LessThanOrEqual(property.Body, closure.Body),
            _ => throw new ArgumentOutOfRangeException(nameof(op), op, null),
        };

        return Expression.Lambda<Func<TEntity, bool>>(body, property.Parameters);
    }
}
