/*
 * An event carrying the marker of its source and its timestamp.
 */
namespace OrionIntegration.Types;

public interface IServerEvent
{
	Marker Source { get; }
	DateTime Timestamp { get; }
}
