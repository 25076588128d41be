using NpgsqlTypes;

namespace Melnolio.Common.Primitives.Entity;

/// <summary>
/// Has a code, unique per tenant for tenanted entities.
/// </summary>
public interface ICodableEntity
{
    string Code { get; }
}

/// <summary>
/// Has a status stored as text.
/// </summary>
public interface IConstantStatusEntity
{
    string Status { get; }
}

/// <summary>
/// Has a status of its own type, such as an enum.
/// </summary>
public interface IEntityWithStatus<out TStatus>
{
    TStatus Status { get; }
}

/// <summary>
/// Has an id given by an outside system.
/// </summary>
public interface IHasExternalIdEntity
{
    string? ExternalId { get; }
}

/// <summary>
/// Has an outside id together with the name of the system that gave it.
/// </summary>
public interface IHasExternalIdAndSourceEntity : IHasExternalIdEntity
{
    string? ExternalIdSource { get; }
}

public interface IHasNameEntity
{
    string Name { get; }
}

/// <summary>
/// Has a name and its full-text search vector, computed by the database.
/// </summary>
public interface IHasNameVectorEntity : IHasNameEntity
{
    NpgsqlTsVector NameVector { get; }
}

/// <summary>
/// Has a version that starts at 1 and grows on each saved change.
/// </summary>
public interface IHasVersionEntity
{
    int Version { get; set; }
}

/// <summary>
/// Has a row version kept by the database (xmin on PostgreSQL).
/// </summary>
public interface IHasOptimisticBlockEntity
{
    uint RowVersion { get; }
}
