/*
 * Connector that starts connecting with given Orion settings and raises property-change
 * notifications.
 */
using System.ComponentModel;
using OrionIntegration.Types;

namespace OrionIntegration.Services;

public interface IOrionConnector : INotifyPropertyChanged, IDisposable
{
	void StartConnecting(OrionSettings settings);
	bool IsConnecting { get; }
}
