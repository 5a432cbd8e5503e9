/*
 * Disposable connector for one server that begins connecting when StartConnecting is called.
 */
using OrionIntegration.Types;

namespace OrionIntegration.Services;

public interface IServerConnector : IDisposable
{
	IServer Server { get; }

	void StartConnecting();
}
