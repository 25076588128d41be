namespace Melnolio.Common.Primitives.Entity;

/// <summary>
/// Marks a type as a stored entity.
/// </summary>
public interface IEntity;

/// <summary>
/// An entity identified by a key of type TKey.
/// </summary>
public interface IAbstractEntity<out TKey> : IEntity
{
    TKey Id { get; }
}
