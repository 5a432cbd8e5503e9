/*
 * Disposable stream, run asynchronously, that reports analytics events and exceptions through two
 * events.
 */
using OrionIntegration.Types;

namespace OrionIntegration.Services;

interface IEventStream : IDisposable
{
	event EventHandler<AnalyticsEvent> NewEvent;

	event EventHandler<Exception> BadEvent;

	Task RunAsync(CancellationToken cancellationToken);
}
