/*
 * Disposable subscription that is handed each event and returns a bool result.
 */
namespace OrionIntegration.Events;

public interface IEventSubscription<T> : IDisposable
{
	bool OnEventReceived(T @event);
}
