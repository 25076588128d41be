namespace Melnolio.Common.Primitives.Entity.Tenant;

/// <summary>
/// An entity that belongs to a tenant.
/// </summary>
public interface IBaseTenantedEntity<out TTenantId>
{
    TTenantId TenantId { get; }
}

public interface ITenantedEntity : IBaseTenantedEntity<Guid>;

/// <summary>
/// An entity that may belong to a tenant or be shared by all of them.
/// </summary>
public interface INullableTenantedEntity : IBaseTenantedEntity<Guid?>;
