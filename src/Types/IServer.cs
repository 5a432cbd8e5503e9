/*
 * A connectable server with identity, address, port, channel list and state, raising
 * property-change notifications. Disconnect can optionally send a message, which it does not do by
 * default.
 */
using System.ComponentModel;

namespace OrionIntegration.Types;

public interface IServer : INotifyPropertyChanged, IDisposable
{
	Marker Marker { get; }
	string Uuid { get; }
	IReadOnlyList<IServerChannel> Channels { get; }
	ServerState ServerState { get; }
	string Name { get; }
	string Host { get; }
	uint Port { get; }
	Task<bool> ConnectAsync(CancellationToken cancellationToken);
	void Disconnect(bool sendMessage = false);
}

/// <summary>
/// Byte-backed, so the states are 0, 1 and 2 in declaration order.
/// </summary>
public enum ServerState : byte
{
	Disconnected,
	Connecting,
	Connected,
}
