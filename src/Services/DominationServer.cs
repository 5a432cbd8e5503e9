/*
 * Wraps a NetVideo server connection behind IServer. ConnectAsync builds a DirectConnectedServer
 * from the marker's host and port, takes event subscriptions on it and connects. It then copies
 * identity fields, builds channel wrappers and reads the automation action list before reporting
 * Connected. Any failure after the connection object exists goes through Disconnect, which
 * releases the subscriptions, closes and drops Impl, and sets Disconnected. Later property changes
 * on the underlying server are mirrored into Host, Port and Version, and a lost CanConnect or a
 * Disconnected event tears the connection down the same way.
 */
using Microsoft.Extensions.Logging;
using NetVideo;
using OrionIntegration.Helpers;
using OrionIntegration.Types;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OrionIntegration.Services
{
    public class DominationServer : NotifyObject, IServer
    {
        private const ushort DefaultPort = 7000;
        /// <summary>
        /// Holds the subscriptions taken in ConnectAsync; CloseConnection disposes them and puts an
        /// empty list back, so it is empty whenever Impl is null.
        /// </summary>
        private IReadOnlyList<IDisposable> _disposeOnDisconnect = Array.Empty<IDisposable>();

        public DominationServer(Marker marker, string login, string password, ILogger logger)
        {
            Marker = marker ?? throw new ArgumentNullException(nameof(marker));
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            Login = login;
            Password = password;
        }

        private ServerState _serverState;

        /// <summary>
        /// Non-null only between a successful TryCreateImplementation in ConnectAsync and the next
        /// CloseConnection; ConnectAsync uses it to refuse a second connect.
        /// </summary>
        internal NetVideoServer Impl { get; private set; }

        public ServerState ServerState
        {
            get => _serverState;
            protected set => SetProperty(ref _serverState, value);
        }

        public Marker Marker { get; }

        public string Uuid { get; protected set; }

        public IReadOnlyList<IServerChannel> Channels { get; protected set; }

        public IReadOnlyList<AutomationAction> ActionList { get; protected set; }

        /// <inheritdoc/>
        public string Name { get; protected set; }

        /// <inheritdoc/>
        public string Host { get; protected set; }

        /// <inheritdoc/>
        public uint Port { get; protected set; }

        /// <inheritdoc/>
        public Version Version { get; protected set; }

        /// <inheritdoc/>
        public string Login { get; protected set; }

        /// <inheritdoc/>
        public string Password { get; protected set; }

        private ILogger Logger { get; }


        public async Task<bool> ConnectAsync(CancellationToken cancellationToken)
        {
            // A second call throws while a connection object exists, even one that is still
            // connecting; Disconnect must run first.
            if (Impl != null)
            {
                throw new InvalidOperationException("Server is already connected!");
            }
            ServerState = ServerState.Connecting;
            var host = Marker.Host;
            // A marker without a port falls back to DefaultPort, so Port null gives 7000.
            var port = (ushort)(Marker.Port ?? DefaultPort);

            // On a credentials failure the helper has already set Disconnected, so returning false
            // leaves the state consistent.
            if (!TryCreateImplementation(host, port, out var server))
            {
                return false;
            }

            Impl = server;

            // Impl is assigned before subscribing, so CloseConnection can release these
            // subscriptions if any step below fails.
            _disposeOnDisconnect = SubscribeChanges(Impl);

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Impl.ConnectAsync(cancellationToken).ConfigureAwait(false);
                // A connect that completes with CanConnect false is treated as refused access; the
                // throw routes it into the same cleanup as any other failure.
                if (!Impl.CanConnect)
                {
                    throw new UnauthorizedAccessException();
                }

                UpdateProperties(Impl);
                Channels = ConstructChannels(Impl.Channels);

                // The state turns Connected only after the action list loads, so
                // Server_PropertyChanged ignores CanConnect changes during this setup.
                ActionList = await GetMacrosListAsync(Impl, cancellationToken);

                ServerState = ServerState.Connected;

                return true;
            }
            catch (Exception)
            {
                // Every exception, including cancellation, ends here in Disconnect and false
                // rather than propagating, so callers see only the boolean.
                Disconnect();
                return false;
            }
        }

        private async Task<IReadOnlyList<AutomationAction>> GetMacrosListAsync(NetVideoServer server, CancellationToken cancellationToken)
        {
            var events = await server.Automation.GetAllEventsAsync(cancellationToken).ConfigureAwait(false);
            var macros = await server.Automation.GetAllMacrosAsync(cancellationToken).ConfigureAwait(false);

            // Each user event is joined to the macro whose ID equals its MacrosID; an event whose
            // macro is missing or unnamed gets an empty name and is dropped, e.g. an event
            // pointing at macro 5 when only macros 1 and 2 exist yields no action.
            return events.UserEvents
                .Select(x => new AutomationAction
                {
                    Id = x.UserEventID,
                    Access = x.Access,
                    Name = macros.FirstOrDefault(m => m.ID == x.MacrosID)?.Name ?? ""
                })
                .Where(a => !string.IsNullOrEmpty(a.Name))
                .ToList();
        }

        /// <summary>
        /// An ArgumentNullException from SetCredentials makes this return false after calling
        /// Disconnect; since Impl is still null then, that call only sets the state to
        /// Disconnected.
        /// </summary>
        private protected bool TryCreateImplementation(string host, ushort port, [NotNullWhen(true)] out NetVideoServer server)
        {
            var impl = new DirectConnectedServer(host, port);
            try
            {
                impl.SetCredentials(Login, Password);
            }
            catch (ArgumentNullException)
            {
                Disconnect();

                server = null;
                return false;
            }

            server = impl;
            return true;
        }

        /// <summary>
        /// Pairs an add and a remove of each handler in a DisposableToken; the method is virtual,
        /// so a derived class may return more tokens, and CloseConnection disposes whatever list it
        /// returns.
        /// </summary>
        private protected virtual IReadOnlyList<IDisposable> SubscribeChanges(NetVideoServer server) => new[]
        {
            new DisposableToken<NetVideoServer>(
                server,
                x => x.Instance.PropertyChanged += Server_PropertyChanged,
                x => x.Instance.PropertyChanged -= Server_PropertyChanged
            ),
            new DisposableToken<NetVideoServer>(
                server,
                x => x.Instance.Disconnected += Server_Disconnected,
                x => x.Instance.Disconnected -= Server_Disconnected
            )
        };

        /// <summary>
        /// Wraps every NetVideo channel in a DominationServerChannel that keeps a reference back to
        /// this server.
        /// </summary>
        IReadOnlyList<IServerChannel> ConstructChannels(NetVideoChannels channels)
            => channels
                .Select(channel => new DominationServerChannel(channel, this))
                .Cast<IServerChannel>()
                .ToList();

        /// <summary>
        /// Can be called when already disconnected: CloseConnection then returns early and only the
        /// state is set again.
        /// </summary>
        public void Disconnect(bool sendMessage = false)
        {
            CloseConnection();
            ServerState = ServerState.Disconnected;
        }

        private void CloseConnection()
        {
            if (Impl == null)
            {
                return;
            }

            // The field is swapped for an empty list before disposing, so any nested
            // CloseConnection finds nothing left to release; subscriptions are released before
            // Impl.Close.
            var subscriptions = _disposeOnDisconnect;
            _disposeOnDisconnect = Array.Empty<IDisposable>();
            foreach (var subscription in subscriptions)
            {
                subscription.Dispose();
            }

            Impl.Close();
            Impl = null;
        }

        /// <summary>
        /// Uuid comes from the settings' Inn field, and Version from DisplayVersion rather than the
        /// Version property.
        /// </summary>
        private void UpdateProperties(NetVideoServer server)
        {
            Uuid = server.Settings.Inn;
            Name = GetServerName(server.Settings);
            Host = server.Host;
            Port = server.Port;
            Version = server.DisplayVersion;
        }

        private void Server_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is NetVideoServer server))
            {
                return;
            }

            // Only Host, Port, Version and CanConnect are handled; other property names are
            // ignored.
            if (e.PropertyName == nameof(NetVideoServer.Host))
            {
                Host = server.Host;
            }
            else if (e.PropertyName == nameof(NetVideoServer.Port))
            {
                Port = server.Port;
            }
            else if (e.PropertyName == nameof(NetVideoServer.Version))
            {
                // A change of Version is answered by reading DisplayVersion, matching
                // UpdateProperties.
                Version = server.DisplayVersion;
            }
            else if (e.PropertyName == nameof(NetVideoServer.CanConnect))
            {
                // Loss of CanConnect tears down only an established connection; while ConnectAsync
                // runs the state is still Connecting, and its own CanConnect check covers that
                // case.
                if (ServerState == ServerState.Connected && !server.CanConnect)
                {
                    Disconnect();
                }
            }
        }

        private void Server_Disconnected(object sender, DisconnectedEventArgs e)
        {
            Disconnect();
        }

        /// <summary>
        /// A server without a caption gets a fixed default name.
        /// </summary>
        private static string GetServerName(NetVideoServerSettings settings)
            => settings.Caption ?? "Видеосервер";


        public void Dispose()
        {
        }
    }

}
