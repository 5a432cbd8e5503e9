/*
 * Wraps one analytics server reached over HTTP. ConnectAsync logs in through StatusChecker, builds
 * server details and channel objects from the returned snapshot, starts analytics, publishes
 * connecting and connected events, and opens a realtime face-event subscription whose events go to
 * the event source. A background CheckAsync keeps the StatusChecker polling, and whenever that
 * polling ends, Disconnect tears everything down and sets ServerState to Disconnected, which a
 * watching connector uses to reconnect. Checker, the subscription and ServerUser are rebuilt on
 * each connect, and the person and storage calls reuse ServerUri and ServerUser, so they depend on
 * a completed login.
 */
namespace OrionIntegration.Services;
using OrionIntegration.Types;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NetVideo.Analytics.SDK;
using NetVideo.Analytics.SDK.Http;
using System.Threading;
using OrionIntegration.Helpers;
using OrionIntegration.Events;

public class AnalyticsServer : NotifyObject, IAnalyticsServer
{
    /// <inheritdoc />
    public ServerState ServerState
    {
        get => _serverState;
        // Set through SetProperty so PropertyChanged listeners see each transition; Disconnect
        // relies on this to announce Disconnected.
        protected set => SetProperty(ref _serverState, value);
    }

    public Uri ServerUri { get; }
    /// <summary>
    /// Assigned only by LoginAction for JWT-capable servers; Disconnect does not clear it.
    /// </summary>
    public Bearer? Bearer { get; protected set; }
    public ServerUser? ServerUser { get; set; }
    private ServerState _serverState;
    public AnalyticServiceHttp HttpService { get; }
    public Marker Marker { get; }
    public string Uuid { get; protected set; }
    public IReadOnlyList<IServerChannel> Channels { get; protected set; }
    public string Name { get; protected set; }
    public string Host { get; protected set; }
    public uint Port { get; protected set; }
    public Version Version { get; protected set; }
    public IServerAnalytics Analytics { get; protected set; }
    public string Login { get; protected set; }
    public string Password { get; protected set; }
    private IEventsPusher EventsPusher { get; }
    private IEventSource EventSource { get; }
    private ILogger Logger { get; }

    /// <summary>
    /// Created fresh in each ConnectAsync and set to null by Disconnect; null means no status
    /// polling is running.
    /// </summary>
    private StatusChecker? Checker { get; set; }

    /// <summary>
    /// Kept even when no filter was applied, so CloseSubscription can still dispose it.
    /// </summary>
    private IRealtimeAnalyticsSubscription? _subscription;

    public AnalyticsServer(Marker marker, string login, string password, IEventsPusher eventsPusher, IEventSource eventSource, ILogger logger)
    {
        Marker = marker ?? throw new ArgumentNullException(nameof(marker));
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        Login = login;
        Password = password;
        EventsPusher = eventsPusher;
        EventSource = eventSource;

        var host = Marker.Host;
        // A marker without a port yields port 5000, and the scheme is fixed to http; every request
        // below uses the resulting ServerUri.
        var port = Marker.Port ?? 5000;

        ServerUri = new Uri($"http://{host}:{port}");

        HttpService = AnalyticServiceHttp.Create();
        // ServerAnalytics is bound to this instance; ConnectAsync starts it and Disconnect stops
        // it.
        Analytics = new ServerAnalytics(this);
    }

    public async Task<bool> ConnectAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Credentials are rebuilt on every attempt from the constructor's login and password;
            // LoginAction reads ServerUser, so it must be set before the checker runs.
            ServerUser = new ServerUser(Login, Password);
            Checker = new StatusChecker(HttpService);

            ServerState = ServerState.Connecting;
            EventsPusher.Process(new ServerEvent
            {
                AnalyticsServer = new AnalyticsServerEvent
                {
                    IsConnecting = true,
                    Marker = Marker.ToString()
                }
            });
            // Fetches server info, runs LoginAction, then reads channels. A null result means the
            // login returned false, while request failures throw into the catch below.
            var status = await Checker.LoginAndCheckAsync(ServerUri, LoginAction, Logger, cancellationToken).ConfigureAwait(false);
            if (status == null)
            {
                // Sets ServerState to Disconnected without pushing a disconnected event, because
                // sendMessage defaults to false.
                Disconnect();
                return false;
            }

            ConstructServer(status.ServerInfo);
            Channels = ConstructChannels(status.Channels);

            // A Disconnect that ran during the awaited login clears Checker; throwing here sends
            // control to the catch, which disconnects and reports failure.
            if (Checker == null)
            {
                throw new Exception("Checker == null");
            }

            // Not awaited, so polling runs in the background; its finally calls Disconnect once
            // polling stops, whether from a status change, a failed login or an exception.
            _ = CheckAsync(Checker, status);
            ((ServerAnalytics)Analytics).Start();
            ServerState = ServerState.Connected;
            EventsPusher.Process(new ServerEvent
            {
                AnalyticsServer = new AnalyticsServerEvent
                {
                    IsConnected = true,
                    Marker = Marker.ToString()
                }
            });
            // Comes last because GetFilter reads the Channels set above; a failed subscription is
            // only logged and leaves the connected state in place.
            CreateSubscription();
            return true;
        }
        catch (Exception)
        {
            // Any exception, including cancellation from the caller's token, ends in Disconnect
            // and a false result.
            Disconnect();
            return false;
        }
    }

    private void CreateSubscription()
    {
        var subscriber = TryCreateSubscription();
        // The server is registered with EventSource, and its event stream is handed over without
        // awaiting, only when a subscription is actually returned.
        if (subscriber != null)
        {
            EventSource.AddServer(this);
            _ = EventSource.ReceiveAnalyticsEventsAsync(subscriber.Events);
            Logger.LogInformation($"Subscription to analytics server created! Host '{Host}'");
        }
    }

    private async Task CheckAsync(StatusChecker checker, StatusChecker.Status status)
    {
        try
        {
            // The snapshot taken during ConnectAsync serves as the baseline for change detection.
            await checker.StartCheckingServerStatusAsync(ServerUri, LoginAction, status, Logger).ConfigureAwait(false);
        }
        finally
        {
            // Runs on every exit from polling, so a changed server status causes a disconnect;
            // through ServerState, that leads to a new connect that rebuilds the channels.
            Disconnect();
        }
    }

    private void ConstructServer(ServerInfo info)
    {
        Name = info.Name;
        Uuid = info.ServerID;
        Host = ServerUri.Host;
        // Host and Port come from ServerUri, not from ServerInfo.
        Port = (uint)ServerUri.Port;
        Version = GetVersion(info.Version);
        ApiVersion = GetVersion(info.ApiVersion);
    }

    private IReadOnlyList<IAnalyticsServerChannel> ConstructChannels(IReadOnlyList<ChannelInfo> channels)
    {
        // Each ChannelInfo becomes an AnalyticsChannel tied back to this server, and each connect
        // produces a new list.
        return channels.Select(c => new AnalyticsChannel(c, this)).ToList();
    }

    private static Version GetVersion(string versionString)
    {
        // For example, "5.2.1" parses to 5.2.1, while "" or "abc" both give 1.0.0.0.
        if (string.IsNullOrEmpty(versionString))
        {
            return new Version(1, 0, 0, 0);
        }

        if (!Version.TryParse(versionString, out var version))
        {
            return new Version(1, 0, 0, 0);
        }
        
        return version;
    }

    /// <summary>
    /// Passed to StatusChecker as its LoginHandler; returning false makes LoginAndCheckAsync return
    /// null.
    /// </summary>
    protected async Task<bool> LoginAction(RequestParameters parameters, ServerInfo serverInfo, CancellationToken cancellationToken)
    {
        try
        {
            // Decided from the ApiVersion that the server reports, via AnalyticsServerFeatures.
            if (serverInfo.IsJwtSupported())
            {
                // For a JWT server, the token is requested with User set on the parameters, and
                // the result is kept as Bearer.
                var token = await HttpService.JwtAuthAsync(parameters.With(p => p.User = ServerUser), cancellationToken);

                Bearer = new Bearer(token);
            }
            else
            {
                // Without JWT, the user is put on the caller's shared parameters, so
                // StatusChecker's later channel and license requests carry the credentials.
                parameters.User = ServerUser;
            }

            return true;
        }
        catch (Exception e)
        {
            // Any failure, including cancellation, is logged and reported as false instead of
            // being thrown.
            Logger.LogError(e, "Analytics server LoginAction failed!");
            return false;
        }
    }

    /// <summary>
    /// Steps run in this order: leave the event source, dispose the checker so polling ends, stop
    /// analytics, publish Disconnected, then dispose the subscription. A disconnected event is
    /// pushed only when sendMessage is true, as the connector's Dispose requests.
    /// </summary>
    public void Disconnect(bool sendMessage = false)
    {
        EventSource.RemoveServer(this);
        Checker?.Dispose();
        Checker = null;
        ((ServerAnalytics)Analytics).Stop();
        ServerState = ServerState.Disconnected;
        CloseSubscription();
        if (!sendMessage)
        {
            return;
        }
        EventsPusher.Process(new ServerEvent
        {
            AnalyticsServer = new AnalyticsServerEvent
            {
                IsConnected = false,
                Marker = Marker.ToString()
            }
        });
    }

    public async Task AddPersonAsync(PersonData person, CancellationToken cancellationToken)
    {
        // Each person request builds new parameters with a 10 second timeout and the current
        // ServerUser; failures propagate to the caller.
        var parameters = new RequestParameters
        {
            ServerAddress = ServerUri,
            User = ServerUser,
            Timeout = TimeSpan.FromSeconds(10),
        };

        await HttpService.FaceRecognition.AddPersonAsync(person, parameters, cancellationToken);
    }
    /// <inheritdoc />
    public async Task DeletePersonAsync(ModifyObjectRequest modifyObjectRequest, CancellationToken cancellationToken)
    {
        var parameters = new RequestParameters
        {
            ServerAddress = ServerUri,
            User = ServerUser,
            Timeout = TimeSpan.FromSeconds(10),
        };

        await HttpService.FaceRecognition.DeletePersonAsync(modifyObjectRequest, parameters, cancellationToken);
    }

    /// <inheritdoc />
    public IRealtimeAnalyticsSubscription? TryCreateSubscription()
    {
        try
        {
            // The subscription is stored before the filter is checked.
            _subscription = Analytics.CreateSubscription(Logger);
            var filter = GetFilter();
            if (filter != null)
            {
                _subscription.Set(filter);
                return _subscription;
            }
            // With no face-capable channel there is no filter, so the result is null and
            // CreateSubscription registers nothing.
            return null;
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Analytics server TryCreateSubscription failed!");
            return null;
        }
    }

    private RealtimeAnalyticsFilter? GetFilter()
    {
        // Only IAnalyticsServerChannel entries with HasFaceModule count. For example, channels 1,
        // 2 and 3 with face modules on 1 and 3 give filters for 1 and 3 only.
        var chs = Channels.OfType<IAnalyticsServerChannel>().Where(ch => ch.HasFaceModule).Select(ch => ch.ChannelID).ToList();
        if (chs.Count == 0)
        {
            return null;
        }

        return new RealtimeAnalyticsFilter(chs.Select(ch => new ServerChannelsFilter(ch)).ToList(), false, false,
            false, false, false);
    }

    private void CloseSubscription()
    {
        if (_subscription != null)
        {
            _subscription.Dispose();
            _subscription = null;
        }
    }

    public void OnRealtimeEventSubscriptionFailed()
    {
        // Stopping the checker disposes the lifetime that its polling waits on; when polling ends,
        // CheckAsync's finally disconnects.
        Checker?.OnRealtimeEventSubscriptionFailed();
    }

    internal AnalyticsChannel? GetAnalyzer(int channelID)
    {
        // Returns null when no channel has that ID or when the match is not an AnalyticsChannel.
        return Channels.FirstOrDefault(ch => ch.ChannelID == channelID) as AnalyticsChannel;
    }

    public async Task<PersonData?> GetPersonAsync(string personID, CancellationToken token)
    {
        var parameters = new RequestParameters
        {
            ServerAddress = ServerUri,
            User = ServerUser,
            Timeout = TimeSpan.FromSeconds(10),
        };
        return await HttpService.FaceRecognition.GetPersonAsync(personID, parameters, token);
    }

    public async Task<IReadOnlyList<PersonData>> GetPersonsAsync(CancellationToken token)
    {
        var parameters = new RequestParameters
        {
            ServerAddress = ServerUri,
            User = ServerUser,
            Timeout = TimeSpan.FromSeconds(10),
        };
        return await HttpService.FaceRecognition.GetAllPersonsAsync(parameters, token);
    }

    /// <summary>
    /// Unlike the person calls, storage failures are logged and turned into null.
    /// </summary>
    public async Task<StorageSettings?> GetStorageAsync(CancellationToken token)
    {
        try
        {
            var parameters = new RequestParameters
            {
                ServerAddress = ServerUri,
                User = ServerUser,
                Timeout = TimeSpan.FromSeconds(10),
            };
            return await HttpService.Storage.GetStorageSettingsAsync(parameters, token);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Analytics server GetStorageAsync failed!");
            return null;
        }
    }

    /// <summary>
    /// Set in ConstructServer and read by the JWT check in AnalyticsServerFeatures.
    /// </summary>
    public Version ApiVersion { get; protected set; }

    /// <inheritdoc />
    public void Dispose()
    {

    }
}
