/*
 * Creates a realtime analytics subscription that uses the given logger.
 */
using Microsoft.Extensions.Logging;

namespace OrionIntegration.Types;

public interface IServerAnalytics
{
	IRealtimeAnalyticsSubscription CreateSubscription(ILogger logger);
}
