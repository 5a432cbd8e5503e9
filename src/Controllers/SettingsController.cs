/*
 * Exposes a Basic-authenticated HTTP API under api/settings for reading and rewriting the
 * integration's settings: the Orion connection, analytics servers, video servers, channel binders
 * and external users. Reads map the current configuration into response objects, and server lists
 * gain live flags from the server provider or the Orion service. Each write edits the object
 * returned by GetCurrentConfigClone, replaces one section on it and hands it to TryUpdate, and a
 * false result becomes a 400. Analytics writes go on to disconnect or reconnect servers only after
 * that commit succeeds. Exceptions inside an action are turned into 400 responses through
 * ErrorHelper.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using OrionIntegration.Configuration;
using OrionIntegration.Helpers;
using OrionIntegration.Services;
using OrionIntegration.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OrionIntegration.Controllers;

[Authorize(AuthenticationSchemes = "Basic")]
[Route("api/settings")]
[ApiController]
public class SettingsController : ControllerBase
{
    #region Properties

    /// <summary>
    /// Source of every read and the only path through which writes reach the stored configuration.
    /// </summary>
    private IConfigurationManager ConfigManager { get; }
    /// <summary>
    /// Live analytics and video server connections, looked up by Marker values built from a server
    /// kind, host and port.
    /// </summary>
    private IServerProvider ServerProvider { get; }
    private IOrionService OrionService { get; }
    private IOrionProvider OrionProvider { get; }

    #endregion

    #region Constructors

    public SettingsController(IConfigurationManager configManager, IServerProvider serverProvider, IOrionService orionService, IOrionProvider orionProvider)
    {
        // Only the configuration manager is null-checked here; the other dependencies are stored
        // as given and used only by the actions that need them.
        ConfigManager = configManager ?? throw new ArgumentNullException(nameof(configManager));
        ServerProvider = serverProvider;
        OrionService = orionService;
        OrionProvider = orionProvider;
    }

    #endregion

    #region Orion

    [HttpGet("orion")]
    public IActionResult GetOrionSettings()
    {
        try
        {
            var result = new OrionSettings();
            // When the Orion section is absent, the default OrionSettings object created above is
            // returned unchanged.
            var orionParameters = ConfigManager.CurrentConfiguration.OrionIntegration;
            if (orionParameters != null)
            {
                result = new OrionSettings
                {
                    Host = orionParameters.Host,
                    Port = orionParameters.Port.ToString(),
                    Login = orionParameters.Login,
                    Password = orionParameters.Password,
                    IsConnected = OrionService.IsConnected,
                    IsConnecting = OrionProvider.Connector is { IsConnecting: true },
                };
            }

            return Ok(result);
        }
        catch(Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось получить настройки подключения к Ориону", ex));
        }
    }

    [HttpPost("orion/update")]
    public IActionResult UpdateOrionSettings([FromBody] OrionSettings orionSettings)
    {
        try
        {
            // Validate has already checked that Port parses as an int, so the int.Parse below
            // cannot fail on format.
            if (!Validate(orionSettings))
            {
                return BadRequest("Неправильные параметры запроса");
            }

            var backendConfig = ConfigManager.GetCurrentConfigClone();

            // The whole Orion section is replaced; Login and Password are not checked and are
            // stored exactly as sent.
            backendConfig.OrionIntegration = new OrionIntegration.Configuration.OrionIntegration(orionSettings.Host, int.Parse(orionSettings.Port), orionSettings.Login, orionSettings.Password);

            if (!ConfigManager.TryUpdate(backendConfig))
            {
                return BadRequest("Не удалось обновить файл конфигурации");
            }
            return Ok();
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось обновить настройки подключения к Ориону", ex));
        }
    }

    /// <summary>
    /// Requires a non-blank host and a port that int.TryParse accepts. There is no range check, so
    /// "-1" and "70000" pass while "80a" fails. Credentials are not required here, unlike the
    /// server-list Validate.
    /// </summary>
    private static bool Validate(OrionSettings orionSettings)
    {
        if (string.IsNullOrWhiteSpace(orionSettings.Host))
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(orionSettings.Port))
        {
            return false;
        }
        if (!int.TryParse(orionSettings.Port, out int _))
        {
            return false;
        }
        return true;
    }

    #endregion

    #region AnalyticServers

    [HttpGet("analytics")]
    public IActionResult GetAnalyticServers()
    {
        try
        {
            var result = new List<ServerSettings>();
            var servers = ConfigManager.CurrentConfiguration.AnalyticServers;
            if (servers != null)
            {
                // For each configured server the "nva" marker is built from its host and port and
                // looked up among live servers; with no match the lookup yields null, and null
                // compared with a ServerState gives false, so both flags read false.
                result = servers.Select(x => new ServerSettings()
                {
                    Host = x.Host,
                    Port = x.Port.ToString(),
                    Login = x.Login,
                    Password = x.Password,
                    IsConnected = ServerProvider.Servers.FirstOrDefault(s => s.Marker == Marker.ForServer("nva", x.Host, x.Port))?.ServerState == ServerState.Connected,
                    IsConnecting = ServerProvider.Servers.FirstOrDefault(s => s.Marker == Marker.ForServer("nva", x.Host, x.Port))?.ServerState == ServerState.Connecting,
                }).ToList();
            }

            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось получить серверы аналитики", ex));
        }
    }

    [HttpPost("analytics/update")]
    public IActionResult UpdateAnalyticServers([FromBody] IReadOnlyList<ServerSettings> servers)
    {
        try
        {
            // A null body skips validation and sets the section to null below; an empty list
            // passes All trivially and stores an empty list.
            if (servers != null)
            {
                if (!servers.All(Validate))
                {
                    return BadRequest("Неправильные параметры запроса");
                }
            }

            var backendConfig = ConfigManager.GetCurrentConfigClone();

            // int.Parse is safe here because every entry passed Validate above.
            backendConfig.AnalyticServers = servers != null ? servers.Select(x => new OrionIntegration.Configuration.ServerSettings(x.Host, int.Parse(x.Port), x.Login, x.Password)).ToList() : null;

            if (!ConfigManager.TryUpdate(backendConfig))
            {
                return BadRequest("Не удалось обновить файл конфигурации");
            }

            // Finds markers of live analytics servers that are missing from the new list. Example:
            // live A:1 and B:2, new body with only B:2, so A:1 is disconnected. A null body
            // disconnects every live analytics server. Servers newly added to the list are not
            // connected here. This runs after TryUpdate, so a rejected configuration leaves
            // connections as they were.
            var toDisconnect = ServerProvider.Servers.OfType<AnalyticsServer>().Select(x => x.Marker).Except(servers?.Select(s => Marker.ForServer("nva", s.Host, int.Parse(s.Port))) ?? Enumerable.Empty<Marker>()).ToList();
            foreach (var marker in toDisconnect)
            {
                ServerProvider.DisconnectServer(marker);
            }

            return Ok();
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось обновить настройки серверов аналитики", ex));
        }
    }

    /// <summary>
    /// Matches on host alone and takes the first entry with that host; the new credentials are not
    /// validated.
    /// </summary>
    [HttpPatch("analytics/{host}")]
    public ActionResult UpdateCredentialsAnalyticsServer(string host, Credentials credentials)
    {
        try
        {
            var backendConfig = ConfigManager.GetCurrentConfigClone();
            var oldServerSettings = backendConfig.AnalyticServers?.FirstOrDefault(r => r.Host == host);
            if (backendConfig.AnalyticServers == null || oldServerSettings == null)
            {
                return NotFound("Сервер аналитики не найден");
            }
            var newServerSettings = new OrionIntegration.Configuration.ServerSettings(oldServerSettings.Host, oldServerSettings.Port, credentials.Login, credentials.Password);
            // Remove then Add moves the edited entry to the end of the list.
            backendConfig.AnalyticServers.Remove(oldServerSettings);
            backendConfig.AnalyticServers.Add(newServerSettings);

            if (!ConfigManager.TryUpdate(backendConfig))
            {
                return BadRequest("Не удалось обновить файл конфигурации");
            }
            // The old connection is dropped only after the configuration is committed; if
            // AddServer then returns null, the new credentials stay saved but the server is not
            // reconnected.
            ServerProvider.DisconnectServer(Marker.ForServer("nva", oldServerSettings.Host, oldServerSettings.Port));

            // The port goes back to a string because the provider takes the request-side
            // ServerSettings type.
            var server = ServerProvider.AddServer(new ServerSettings { Host = oldServerSettings.Host, Port = oldServerSettings.Port.ToString(), Login = credentials.Login, Password = credentials.Password }, "nva");
            if (server == null)
            {
                return BadRequest("Не удалось подключиться к серверу аналитки");
            }
            else
            {
                ServerProvider.ConnectServer(server);
            }

            return NoContent();
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось сменить учётные данные сервера аналитики", ex));
        }
    }

    #endregion

    #region VideoServers

    [HttpGet("videoservers")]
    public IActionResult GetVideoServers()
    {
        try
        {
            var result = new List<ServerSettings>();
            var servers = ConfigManager.CurrentConfiguration.VideoServers;
            if (servers != null)
            {
                // Same live-state lookup as for analytics servers, using the "netvideo" marker
                // kind.
                result = servers.Select(x => new ServerSettings()
                {
                    Host = x.Host,
                    Port = x.Port.ToString(),
                    Login = x.Login,
                    Password = x.Password,
                    IsConnected = ServerProvider.Servers.FirstOrDefault(s => s.Marker == Marker.ForServer("netvideo", x.Host, x.Port))?.ServerState == ServerState.Connected,
                    IsConnecting = ServerProvider.Servers.FirstOrDefault(s => s.Marker == Marker.ForServer("netvideo", x.Host, x.Port))?.ServerState == ServerState.Connecting,
                }).ToList();
            }

            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось получить настройки видеосерверов", ex));
        }
    }

    [HttpPost("videoservers/update")]
    public IActionResult UpdateVideoServers([FromBody] IReadOnlyList<ServerSettings> servers)
    {
        try
        {
            // Same rules as the analytics update: null clears the section and an empty list stores
            // an empty list, but no live servers are disconnected afterwards.
            if (servers != null)
            {
                if (!servers.All(Validate))
                {
                    return BadRequest("Неправильные параметры запроса");
                }
            }

            var backendConfig = ConfigManager.GetCurrentConfigClone();

            backendConfig.VideoServers = servers != null ? servers.Select(x => new OrionIntegration.Configuration.ServerSettings(x.Host, int.Parse(x.Port), x.Login, x.Password)).ToList() : null;

            if (!ConfigManager.TryUpdate(backendConfig))
            {
                return BadRequest("Не удалось обновить файл конфигурации");
            }

            return Ok();
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось обновить настройки видеосерверов", ex));
        }
    }

    [HttpPatch("videoservers/{host}")]
    public ActionResult UpdateCredentialsVideoServer(string host, Credentials credentials)
    {
        try
        {
            var backendConfig = ConfigManager.GetCurrentConfigClone();
            var oldServerSettings = backendConfig.VideoServers?.FirstOrDefault(r => r.Host == host);
            if (backendConfig.VideoServers == null || oldServerSettings == null)
            {
                return NotFound("Видеосервер не найден");
            }
            // Unlike the analytics variant, only the stored configuration changes; no server is
            // disconnected or added again.
            var newServerSettings = new OrionIntegration.Configuration.ServerSettings(oldServerSettings.Host, oldServerSettings.Port, credentials.Login, credentials.Password);
            backendConfig.VideoServers.Remove(oldServerSettings);
            backendConfig.VideoServers.Add(newServerSettings);

            if (!ConfigManager.TryUpdate(backendConfig))
            {
                return BadRequest("Не удалось обновить файл конфигурации");
            }

            return NoContent();
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось сменить учётные данные видеосервера", ex));
        }
    }

    /// <summary>
    /// Stricter than the Orion check: besides a non-blank host and an int-parsable port, login and
    /// password must both be non-blank.
    /// </summary>
    private static bool Validate(ServerSettings serverSettings)
    {
        if (string.IsNullOrWhiteSpace(serverSettings.Host))
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(serverSettings.Port))
        {
            return false;
        }
        if (!int.TryParse(serverSettings.Port, out int _))
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(serverSettings.Login))
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(serverSettings.Password))
        {
            return false;
        }
        return true;
    }

    #endregion

    #region Channel Binders

    [HttpPost("channel-binders/update")]
    public async Task<IActionResult> UpdateChannelBinders([FromBody] IReadOnlyList<ChannelBinder> binders)
    {
        // A null body returns 200 with no change, outside the try block, whereas the user update
        // rejects null.
        if (binders == null)
        {
            return Ok();
        }

        try
        {
            var backendConfig = ConfigManager.GetCurrentConfigClone();

            // Binder fields are copied without validation, and the new list replaces the old one
            // entirely.
            backendConfig.ChannelBinders = binders.Select(x => new OrionIntegration.Configuration.ChannelBinder(x.ChannelMarker, x.ReaderId)).ToList();

            if (!ConfigManager.TryUpdate(backendConfig))
            {
                return BadRequest("Не удалось обновить файл конфигурации");
            }

            return Ok();
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось обновить настройки считывателей", ex));
        }
    }

    [HttpGet("channel-binders")]
    public IActionResult GetChannelBinders()
    {
        try
        {
            var result = new List<ChannelBinder>();
            var binders = ConfigManager.CurrentConfiguration.ChannelBinders;
            if (binders != null)
            {
                result = binders.Select(x => new ChannelBinder()
                {
                    ChannelMarker = x.ChannelMarker,
                    ReaderId = x.ReaderId
                }).ToList();
            }

            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось получить настройки считывателей", ex));
        }
    }

    #endregion

    [HttpGet("users")]
    public IActionResult GetUsers()
    {
        try
        {
            // Only logins are returned, so clients never see the stored user passwords.
            var result = new List<User>();
            var users = ConfigManager.CurrentConfiguration.ExternalUsers;
            if (users != null)
            {
                result = users.Select(x => new User
                {
                    Login = x.Login
                }).ToList();
            }

            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось получить внешних пользователей", ex));
        }
    }

    [HttpPost("users/update")]
    public IActionResult UpdateUsers([FromBody] IReadOnlyList<User> users)
    {
        try
        {
            // Unlike the server lists, a null body is rejected instead of clearing the section.
            if (users == null)
            {
                return BadRequest("Неправильные параметры запроса");
            }

            var backendConfig = ConfigManager.GetCurrentConfigClone();

            // The list is read without passwords, so a user sent back without one keeps the stored one.
            var storedUsers = backendConfig.ExternalUsers;
            // Users missing from the body are removed. Example: stored alice with p1, body alice
            // with no password and bob with x; alice keeps p1 and bob gets x. A new user sent
            // without a password is stored with a null password.
            backendConfig.ExternalUsers = users.Select(x => new OrionIntegration.Configuration.User(x.Login,
                x.Password ?? storedUsers?.FirstOrDefault(u => u.Login == x.Login)?.Password)).ToList();

            if (!ConfigManager.TryUpdate(backendConfig))
            {
                return BadRequest("Не удалось обновить файл конфигурации");
            }

            return Ok();
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось обновить внешних пользователей", ex));
        }
    }
}
