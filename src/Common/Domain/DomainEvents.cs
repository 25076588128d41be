namespace Melnolio.Common.Domain;

/// <summary>
/// Marks something that happened in the domain.
/// </summary>
public interface IDomainEvent;

/// <summary>
/// An entity that gathers domain events until they are dispatched after a save.
/// </summary>
public interface IHasDomainEvents
{
    IReadOnlyCollection<IDomainEvent> DomainEvents { get; }

    void ClearDomainEvents();
}
