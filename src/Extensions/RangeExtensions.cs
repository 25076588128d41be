/*
 * Adds range filters to queries. The caller picks a property by expression and passes a Range or a
 * NullableRange. The comparison enums are turned into ExpressionBuilder operators, and each bound
 * becomes a separate Where predicate built by ExpressionBuilder.Build. A null range leaves the
 * query unchanged. Both bounds are inclusive by default.
 */
using System.Linq.Expressions;
using Melnolio.Common.Primitives.Ranges;
using Melnolio.Common.Reflection;

namespace Melnolio.Common.Infrastructure.DataBase.Extensions;

public static class RangeExtensions
{
	public enum GreaterComparison
	{
		/// <summary>
		/// Больше чем
		/// </summary>
		GreaterThan = 0,

		/// <summary>
		/// Больше чем или равно
		/// </summary>
		GreaterThanOrEqual = 1,
	}

	public enum LessComparison
	{
		/// <summary>
		/// Меньше чем
		/// </summary>
		LessThan = 0,

		/// <summary>
		/// Меньше чем или равно
		/// </summary>
		LessThanOrEqual = 1,
	}

	public static IQueryable<TEntity> WhereInRange<TEntity, TProperty, TValue>(
		this IQueryable<TEntity> query,
		Expression<Func<TEntity, TProperty>> property,
		Range<TValue>? range,
		GreaterComparison greaterComparison = GreaterComparison.GreaterThanOrEqual,
		LessComparison lessComparison = LessComparison.LessThanOrEqual
	) where TValue : struct, IEquatable<TValue>
	{
		if (range is not null)
		{
			// Both bounds are always applied. For Range 1..5 with the defaults, the filters are
			// property >= 1 and property <= 5; with GreaterThan, the lower one becomes property >
			// 1.
			var begin = ExpressionBuilder.Build(property, greaterComparison.GetOperator(), range.Begin);
			var end = ExpressionBuilder.Build(property, lessComparison.GetOperator(), range.End);

			return query
				.Where(begin)
				.Where(end);
		}

		return query;
	}

	public static IQueryable<TEntity> WhereInRange<TEntity, TProperty, TValue>(
		this IQueryable<TEntity> query,
		Expression<Func<TEntity, TProperty>> property,
		NullableRange<TValue>? range,
		GreaterComparison greaterComparison = GreaterComparison.GreaterThanOrEqual,
		LessComparison lessComparison = LessComparison.LessThanOrEqual
	) where TValue : struct, IEquatable<TValue>
	{
		if (range is not null)
		{
			// Each bound is applied only when set. A range with only End = 5 filters on property
			// <= 5 alone, and one with neither bound set leaves the query unchanged.
			if (range.Begin.HasValue)
			{
				var begin = ExpressionBuilder.Build(property, greaterComparison.GetOperator(), range.Begin.Value);
				query = query.Where(begin);
			}

			if (range.End.HasValue)
			{
				var end = ExpressionBuilder.Build(property, lessComparison.GetOperator(), range.End.Value);
				query = query.Where(end);
			}
		}

		return query;
	}

	/// <summary>
	/// Only the two declared members map. A value cast from another number, such as
	/// (GreaterComparison)2, throws ArgumentException when the filter is built.
	/// </summary>
	public static ExpressionBuilder.Operator GetOperator(this GreaterComparison comparison) => comparison switch
	{
		GreaterComparison.GreaterThan => ExpressionBuilder.Operator.GreaterThan,
		GreaterComparison.GreaterThanOrEqual => ExpressionBuilder.Operator.GreaterThanOrEqual,
		_ => throw new ArgumentException(),
	};

	public static ExpressionBuilder.Operator GetOperator(this LessComparison comparison) => comparison switch
	{
		LessComparison.LessThan => ExpressionBuilder.Operator.LessThan,
		LessComparison.LessThanOrEqual => ExpressionBuilder.Operator.LessThanOrEqual,
		_ => throw new ArgumentException(),
	};
}
