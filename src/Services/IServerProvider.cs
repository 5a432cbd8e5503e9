/*
 * Keeps an observable collection of servers. It adds a server from settings and a scheme, connects
 * it, disconnects by marker, and adds, deletes or lists persons. Handlers on Servers receive
 * additions and removals as collection-change notifications.
 */
using System.Collections.ObjectModel;
using NetVideo.Analytics.SDK;
using OrionIntegration.Types;

namespace OrionIntegration.Services;

public interface IServerProvider : IDisposable
{
	ObservableCollection<IServer> Servers { get; }

	IServer AddServer(ServerSettings server, string scheme);

	void ConnectServer(IServer server);

	void DisconnectServer(Marker marker);

	Task AddPersonAsync(PersonData person, CancellationToken cancellationToken);

	Task DeletePersonAsync(ModifyObjectRequest modifyObjectRequest, CancellationToken cancellationToken);

	Task<IReadOnlyList<PersonData>> GetPersonsAsync(CancellationToken cancellationToken);
}
