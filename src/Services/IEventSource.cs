/*
 * Contract for a source of analytics events: start and stop it, add or remove servers, and consume
 * events from a channel reader.
 */
using System.Threading.Channels;
using OrionIntegration.Types;

namespace OrionIntegration.Services;

public interface IEventSource
{
	void Start();

	void Stop();

	Task ReceiveAnalyticsEventsAsync(ChannelReader<AnalyticsEvent> channelReader);

	void AddServer(AnalyticsServer analyticsServer);

	void RemoveServer(AnalyticsServer analyticsServer);
}
