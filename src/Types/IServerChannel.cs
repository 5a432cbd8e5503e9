/*
 * A channel of a server, with its marker, name, numeric ID and enabled flag.
 */
namespace OrionIntegration.Types;

public interface IServerChannel
{
	Marker Marker { get; }
	string Name { get; }
	IServer Server { get; }
	int ChannelID { get; }
	bool IsEnabled { get; }
}
