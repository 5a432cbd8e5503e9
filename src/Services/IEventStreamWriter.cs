/*
 * Contract for writing server events and Orion events out as streams.
 */
namespace OrionIntegration.Services;

public interface IEventStreamWriter
{
	Task StreamEventsAsync();

	Task StreamOrionEventsAsync();
}
