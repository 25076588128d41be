/*
 * Contract for delivering a batch of domain events, with cancellation.
 */
using Melnolio.Common.Domain;

namespace Melnolio.Common.Infrastructure.DataBase.DomainEvents;

public interface IDomainEventDispatcher
{
	Task Dispatch(
		IReadOnlyCollection<IDomainEvent> domainEvents,
		CancellationToken cancellationToken
	);
}
