/*
 * Helps configure the EF Core model for the shared entity interfaces. Key helpers set the primary
 * key to the TenantId and Id pair for ITenantedEntity, or to Id alone for INullableTenantedEntity.
 * Each has a ModelBuilder form that first obtains the entity builder and an EntityTypeBuilder
 * form. Predicates test an entity type's CLR type against marker interfaces, so conventions can
 * pick which entities get extra configuration.
 */
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Melnolio.Common.Primitives.Entity;
using Melnolio.Common.Primitives.Entity.Tenant;

namespace Melnolio.Common.Infrastructure.DataBase.Extensions;

public static class EntityTypeExtensions
{
	public static void HasTenantedPrimaryKey<TEntityKey, TEntity>(this ModelBuilder modelBuilder)
		where TEntityKey : IEquatable<TEntityKey>, IComparable<TEntityKey>, ISpanFormattable, IUtf8SpanFormattable
		where TEntity : class, IAbstractEntity<TEntityKey>, ITenantedEntity
	{
		var builder = modelBuilder.Entity<TEntity>();

		// The anonymous type's member order defines the composite key's column order: TenantId
		// first, then Id.
		Expression<Func<TEntity, object>> key = q => new { q.TenantId, q.Id };

		builder.HasKey(key);
	}

	public static void HasTenantedPrimaryKey<TEntityKey, TEntity>(this EntityTypeBuilder<TEntity> builder)
		where TEntityKey : IEquatable<TEntityKey>, IComparable<TEntityKey>, ISpanFormattable, IUtf8SpanFormattable
		where TEntity : class, IAbstractEntity<TEntityKey>, ITenantedEntity
	{
		Expression<Func<TEntity, object>> key = q => new { q.TenantId, q.Id };

		builder.HasKey(key);
	}

	public static void HasNullableTenantedPrimaryKey<TEntityKey, TEntity>(this ModelBuilder modelBuilder)
		where TEntityKey : IEquatable<TEntityKey>, IComparable<TEntityKey>, ISpanFormattable, IUtf8SpanFormattable
		where TEntity : class, IAbstractEntity<TEntityKey>, INullableTenantedEntity
	{
		var builder = modelBuilder.Entity<TEntity>();
		// Builds q => (object)q.Id by hand from the Id property declared on
		// IAbstractEntity<TEntityKey>. The key therefore has the single Id part and no TenantId
		// part.
		var param = Expression.Parameter(typeof(TEntity), "q");

		// The Convert to object boxes value-type keys so the lambda matches Func<TEntity, object>,
		// which HasKey expects.
		var key = Expression.Lambda<Func<TEntity, object>>(
			Expression.Convert(
				Expression.Property(param, typeof(IAbstractEntity<TEntityKey>)
					.GetProperty(nameof(IAbstractEntity<TEntityKey>.Id))!
				),
				typeof(object)
			),
			param
		);

		builder.HasKey(key);
	}

	public static void HasNullableTenantedPrimaryKey<TEntityKey, TEntity>(this EntityTypeBuilder<TEntity> builder)
		where TEntityKey : IEquatable<TEntityKey>, IComparable<TEntityKey>, ISpanFormattable, IUtf8SpanFormattable
		where TEntity : class, IAbstractEntity<TEntityKey>, INullableTenantedEntity
	{
		var param = Expression.Parameter(typeof(TEntity), "q");

		var key = Expression.Lambda<Func<TEntity, object>>(
			Expression.Convert(
				Expression.Property(param, typeof(IAbstractEntity<TEntityKey>)
					.GetProperty(nameof(IAbstractEntity<TEntityKey>.Id))!
				),
				typeof(object)
			),
			param
		);

		builder.HasKey(key);
	}

	/// <summary>
	/// Any closed IBaseTenantedEntity&lt;&gt; counts, besides the two tenant interfaces.
	/// </summary>
	public static bool IsTenantedEntity(this IMutableEntityType entityType)
		=> typeof(ITenantedEntity).IsAssignableFrom(entityType.ClrType) ||
			typeof(INullableTenantedEntity).IsAssignableFrom(entityType.ClrType) ||
			entityType.ClrType.ImplementsGeneric(typeof(IBaseTenantedEntity<>));

	public static bool HasCode(this IMutableEntityType entityType)
		=> typeof(ICodableEntity).IsAssignableFrom(entityType.ClrType);

	/// <summary>
	/// As above, any closed IEntityWithStatus&lt;&gt; counts too.
	/// </summary>
	public static bool HasStatus(this IMutableEntityType entityType)
		=> typeof(IConstantStatusEntity).IsAssignableFrom(entityType.ClrType) ||
			entityType.ClrType.ImplementsGeneric(typeof(IEntityWithStatus<>));

	/// <summary>
	/// Matches any closed form of an open generic interface through GetInterfaces, inherited ones
	/// included. For example, a type implementing IEntityWithStatus&lt;int&gt; matches
	/// IEntityWithStatus&lt;&gt;.
	/// </summary>
	private static bool ImplementsGeneric(this Type type, Type genericInterface)
		=> type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == genericInterface);

	public static bool HasExternalId(this IMutableEntityType entityType)
		=> typeof(IHasExternalIdEntity).IsAssignableFrom(entityType.ClrType);

	public static bool HasExternalIdAndSource(this IMutableEntityType entityType)
		=> typeof(IHasExternalIdAndSourceEntity).IsAssignableFrom(entityType.ClrType);

	public static bool HasName(this IMutableEntityType entityType)
		=> typeof(IHasNameEntity).IsAssignableFrom(entityType.ClrType);

	public static bool HasVersion(this IMutableEntityType entityType)
		=> typeof(IHasVersionEntity).IsAssignableFrom(entityType.ClrType);

	public static bool HasOptimisticBlock(this IMutableEntityType entityType)
		=> typeof(IHasOptimisticBlockEntity).IsAssignableFrom(entityType.ClrType);

	public static bool HasNameVector(this IMutableEntityType entityType)
		=> typeof(IHasNameVectorEntity).IsAssignableFrom(entityType.ClrType);

	/// <summary>
	/// True only if an entity type with this CLR type is already in the model and marked owned.
	/// Types not yet added to the model return false.
	/// </summary>
	public static bool IsOwnedType(this Type clrType, ModelBuilder modelBuilder)
		=> modelBuilder.Model.GetEntityTypes()
			.Any(e => e.ClrType == clrType && e.IsOwned());

	/// <summary>
	/// Check if the entity type is an owned type (value object).
	/// Owned types typically don't have their own primary key property.
	/// </summary>
	public static bool IsOwnedType(this IMutableEntityType entityType)
	{
		try
		{
			// Owned types usually have no primary key
			var primaryKey = entityType.FindPrimaryKey();
			// Without a key, the type counts as owned even if IsOwned() would say otherwise.
			if (primaryKey == null) return true;

			// Alternative: check if most properties are shadow properties (suggests owned type)

			var shadowProperties = entityType.GetProperties().Where(p =>
			                                                        	p.IsShadowProperty() && p.Name.Contains('_')
			                                                       ).ToList();

			// Integer division decides the threshold. With 5 properties, 5 / 2 = 2, so 3 shadow
			// properties whose names contain '_' are needed when IsOwned() is false.
			return entityType.IsOwned() || shadowProperties.Count > entityType.GetProperties().Count() / 2;
		}
		catch
		{
			// Fallback: check class name patterns
			return entityType.ClrType.Name.Contains("ValueObject") ||
				entityType.ClrType.Name.Contains("ValueDbObject") ||
				entityType.ClrType.Name.Contains("OwnedType") ||
				entityType.ClrType.Name.Contains("OwnedDbType") ||
				!typeof(IEntity).IsAssignableFrom(entityType.ClrType);
		}
	}
}
