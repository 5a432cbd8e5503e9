using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;
using NetVideo.Analytics.SDK;
using OrionIntegration.Configuration;
using OrionIntegration.Events;
using OrionIntegration.Types;

namespace OrionIntegration.Services;

/// <summary>
/// Holds the analytics and video servers with a connector each. At start it connects every server
/// of the configuration; afterwards it follows the configured video servers, while analytics
/// servers are added and dropped by their own routes.
/// </summary>
public class ServerProvider : IServerProvider
{
    private const string AnalyticsScheme = "nva";
    private const string VideoScheme = "netvideo";

    private readonly object _syncRoot = new();
    private readonly Dictionary<Marker, IServerConnector> _connectors = new();

    private IConfigurationProvider ConfigurationProvider { get; }
    private IEventsPusher EventsPusher { get; }
    private IEventSource EventSource { get; }
    private ILogger<IServerProvider> Logger { get; }

    public ObservableCollection<IServer> Servers { get; } = new();

    public ServerProvider(IConfigurationProvider configurationProvider, IEventsPusher eventsPusher,
        IEventSource eventSource, ILogger<IServerProvider> logger)
    {
        ConfigurationProvider = configurationProvider ?? throw new ArgumentNullException(nameof(configurationProvider));
        EventsPusher = eventsPusher ?? throw new ArgumentNullException(nameof(eventsPusher));
        EventSource = eventSource ?? throw new ArgumentNullException(nameof(eventSource));
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));

        foreach (var settings in ConfigurationProvider.CurrentConfiguration.AnalyticServers ?? [])
        {
            AddAndConnectServer(settings, AnalyticsScheme);
        }
        FollowVideoServers();
        ConfigurationProvider.CurrentConfigurationChanged += (_, _) => FollowVideoServers();
    }

    /// <summary>
    /// Connects a configured video server that is not held, drops one no longer configured and
    /// reconnects one whose credentials changed.
    /// </summary>
    private void FollowVideoServers()
    {
        var configured = ConfigurationProvider.CurrentConfiguration.VideoServers ?? [];
        lock (_syncRoot)
        {
            foreach (var server in Servers.OfType<DominationServer>().ToList())
            {
                var settings = configured.FirstOrDefault(s => Marker.ForServer(VideoScheme, s.Host, s.Port) == server.Marker);
                if (settings == null || settings.Login != server.Login || settings.Password != server.Password)
                {
                    DisconnectServer(server.Marker);
                }
            }

            foreach (var settings in configured)
            {
                AddAndConnectServer(settings, VideoScheme);
            }
        }
    }

    private void AddAndConnectServer(Configuration.ServerSettings settings, string scheme)
    {
        var server = AddServer(new ServerSettings
        {
            Host = settings.Host,
            Port = settings.Port.ToString(),
            Login = settings.Login,
            Password = settings.Password
        }, scheme);
        if (server != null)
        {
            ConnectServer(server);
        }
    }

    /// <summary>
    /// Returns null when the server is held already or the scheme is unknown.
    /// </summary>
    public IServer? AddServer(ServerSettings settings, string scheme)
    {
        var marker = Marker.ForServer(scheme, settings.Host, int.Parse(settings.Port));
        lock (_syncRoot)
        {
            if (Servers.Any(s => s.Marker == marker))
                return null;

            IServer? server = scheme switch
            {
                AnalyticsScheme => new AnalyticsServer(marker, settings.Login, settings.Password, EventsPusher, EventSource, Logger),
                VideoScheme => new DominationServer(marker, settings.Login, settings.Password, Logger),
                _ => null
            };
            if (server != null)
            {
                Servers.Add(server);
            }
            return server;
        }
    }

    public void ConnectServer(IServer server)
    {
        lock (_syncRoot)
        {
            if (_connectors.ContainsKey(server.Marker))
                return;

            var connector = new AutoRetryServerConnector(server, Logger);
            _connectors.Add(server.Marker, connector);
            connector.StartConnecting();
        }
    }

    public void DisconnectServer(Marker marker)
    {
        lock (_syncRoot)
        {
            if (_connectors.Remove(marker, out var connector))
            {
                connector.Dispose();
            }

            var server = Servers.FirstOrDefault(s => s.Marker == marker);
            if (server != null)
            {
                Servers.Remove(server);
            }
        }
    }

    private IReadOnlyList<IAnalyticsServer> ConnectedAnalyticsServers()
    {
        lock (_syncRoot)
        {
            return Servers.OfType<IAnalyticsServer>().Where(s => s.ServerState == ServerState.Connected).ToList();
        }
    }

    public async Task AddPersonAsync(PersonData person, CancellationToken cancellationToken)
    {
        foreach (var server in ConnectedAnalyticsServers())
        {
            await server.AddPersonAsync(person, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Deletes the person on the servers that hold it; person ids are each server's own.
    /// </summary>
    public async Task DeletePersonAsync(ModifyObjectRequest modifyObjectRequest, CancellationToken cancellationToken)
    {
        foreach (var server in ConnectedAnalyticsServers())
        {
            if (await server.GetPersonAsync(modifyObjectRequest.ObjectID, cancellationToken).ConfigureAwait(false) != null)
            {
                await server.DeletePersonAsync(modifyObjectRequest, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    public async Task<IReadOnlyList<PersonData>> GetPersonsAsync(CancellationToken cancellationToken)
    {
        var persons = new List<PersonData>();
        foreach (var server in ConnectedAnalyticsServers())
        {
            persons.AddRange(await server.GetPersonsAsync(cancellationToken).ConfigureAwait(false));
        }
        return persons;
    }

    public void Dispose()
    {
        lock (_syncRoot)
        {
            foreach (var connector in _connectors.Values)
            {
                connector.Dispose();
            }
            _connectors.Clear();
        }
    }
}
