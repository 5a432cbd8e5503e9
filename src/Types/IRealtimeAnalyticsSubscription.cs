/*
 * Disposable subscription that delivers analytics events through a channel reader, reports
 * exceptions through an event, and accepts a filter.
 */
using System.Threading.Channels;

namespace OrionIntegration.Types;

public interface IRealtimeAnalyticsSubscription : IDisposable
{
	ChannelReader<AnalyticsEvent> Events { get; }

	event EventHandler<Exception> OnException;

	void Set(RealtimeAnalyticsFilter filter);
}
