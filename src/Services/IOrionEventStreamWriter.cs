/*
 * Contract for streaming Orion channel events limited by a list of filter strings.
 */
namespace OrionIntegration.Services;

public interface IOrionEventStreamWriter
{
	Task StreamOrionChannelsEventsAsync(IReadOnlyList<string> filter);
}
