/*
 * API controller under api/video, behind Basic authentication, for video servers. The info
 * endpoint looks up a server IServerProvider already knows, using a marker built from the posted
 * host and port, and returns its channels and action list. The autosearch endpoint runs network
 * discovery for a fixed time and returns whatever servers it found.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using OrionIntegration.Helpers;
using OrionIntegration.Services;
using OrionIntegration.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OrionIntegration.Controllers
{
    [Authorize(AuthenticationSchemes = Auth.BasicAuthenticationHandler.AuthenticationScheme)]
    [Route("api/video")]
    public class VideoServerController : ControllerBase
    {
        private IServerProvider ServerProvider { get; }
        /// <summary>
        /// How long AutoSearch listens for servers before DiscoverAsync returns.
        /// </summary>
        private TimeSpan DiscoveryTimeout { get; } = TimeSpan.FromSeconds(10.0);

        /// <summary>
        /// The token is tied to the client connection, so an aborted request cancels discovery.
        /// </summary>
        private CancellationToken Aborted
        {
            get { return HttpContext.RequestAborted; }
        }

        public VideoServerController(IServerProvider serverProvider, ILogger<VideoServerController> logger)
        {
            ServerProvider = serverProvider ?? throw new ArgumentNullException(nameof(serverProvider));
        }

        [HttpPost("info")]
        public async Task<IActionResult> GetChannels([FromBody]ServerSettings settings)
        {
            if (settings == null)
                return BadRequest("Неправильные параметры запроса");
            
            try
            {
                // Only servers the provider already holds are searched; a host and port it does
                // not have, or a server without a channel list, gives a 400 rather than a
                // connection attempt.
                Marker marker = Marker.ForServer("netvideo", settings.Host, System.Convert.ToInt32(settings.Port));
                DominationServer? server = ServerProvider.Servers.OfType<DominationServer>().FirstOrDefault(s => s.Marker == marker);
                if (server?.Channels == null)
                    return BadRequest("Не удалось получить каналы видеосервера");

                return Ok(Convert(server));
            }
            catch (Exception ex)
            {
                return BadRequest(ErrorHelper.GetError("Не удалось получить каналы видеосервера", ex));
            }
        }

        private DominationServerData? Convert(DominationServer? server)
        {
            if (server == null)
                return null;

            return new DominationServerData
            {
                Channels = server.Channels.Select(Convert).ToList(),
                ActionList = server.ActionList
            };
        }

        /// <summary>
        /// Flattens a channel into a transfer object, taking the server name from the channel's own
        /// server and the marker in its string form.
        /// </summary>
        private static ChannelData Convert(IServerChannel channel)
        {
            return new ChannelData
            {
                ChannelID = channel.ChannelID,
                IsEnabled = channel.IsEnabled,
                Name = channel.Name,
                ServerName = channel.Server.Name,
                Marker = channel.Marker.ToString()
            };
        }

        [HttpGet("autosearch")]
        public async Task<IActionResult> AutoSearch()
        {
            try
            {
                List<ServerData> servers = new List<ServerData>();

                using (NetVideo.Discovery.NetVideoServerDiscovery serverDiscovery = new NetVideo.Discovery.NetVideoServerDiscovery())
                {
                    // The callback appends each discovered server to the list, taking ServerID
                    // from its INN value and filling in a fixed default login and password for the
                    // client.
                    NetVideo.Discovery.ServerDiscoverySettings discoverySettings = new NetVideo.Discovery.ServerDiscoverySettings
                    {
                        DiscoverTime = DiscoveryTimeout,
                        OnServerDiscovered = (discoveredServer) =>
                        {
                            ServerData server = new ServerData
                            {
                                Name = discoveredServer.Title,
                                ServerID = discoveredServer.INN,
                                Host = discoveredServer.Host,
                                Port = discoveredServer.Port,
                                Login = "root",
                                Password = "masterkey"
                            };

                            servers.Add(server);
                        },
                        RetryCount = 1
                    };

                    // Waits for the discovery period to end or for the request to be aborted; the
                    // discovery object is disposed before the collected list is returned.
                    await serverDiscovery.DiscoverAsync(discoverySettings, Aborted).ConfigureAwait(false);
                }

                return Ok(servers);
            }
            catch (Exception ex)
            {
                return BadRequest(ErrorHelper.GetError("Не удалось найти видеосерверы", ex));
            }
        }
    }
}
