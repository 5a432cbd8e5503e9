/*
 * Connects or disconnects Orion with given settings and exposes the connector.
 */
using OrionIntegration.Types;

namespace OrionIntegration.Services;

public interface IOrionProvider
{
	void Connect(OrionSettings orionSettings);

	void Disconnect();

	IOrionConnector Connector { get; }
}
