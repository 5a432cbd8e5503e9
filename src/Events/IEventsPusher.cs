/*
 * Contract for pushing server events and Orion TEvent events, and for observing each kind as an
 * async stream with a timeout and a cancellation token.
 */
using Orion;

namespace OrionIntegration.Events;

public interface IEventsPusher
{
	void Process(ServerEvent @event);
	void ProcessOrion(TEvent @event);
	IAsyncEnumerable<ServerEvent> Observe(TimeSpan timeout, CancellationToken cancellationToken);
	IAsyncEnumerable<TEvent> ObserveOrion(TimeSpan timeout, CancellationToken cancellationToken);
}
