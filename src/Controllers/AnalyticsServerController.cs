/*
 * Exposes HTTP endpoints under api/analytics, behind Basic authentication, for managing analytics
 * servers and their data through the injected server provider. Clients connect or disconnect a
 * server by host, port and credentials, upload a person list that replaces earlier uploads from
 * this source, list face-capable channels of connected servers, and discover servers on the
 * network. Every endpoint catches any exception and returns it as a 400 response built by
 * ErrorHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NetVideo.Analytics.SDK;
using Orion;
using OrionIntegration.Helpers;
using OrionIntegration.Services;
using OrionIntegration.Types;

#nullable disable
namespace OrionIntegration.Controllers;

[Authorize(AuthenticationSchemes = "Basic")]
[Route("api/analytics")]
public class AnalyticsServerController : ControllerBase
{
    /// <summary>
    /// Every server, channel and person operation goes through this provider; the constructor
    /// rejects null.
    /// </summary>
    private IServerProvider ServerProvider { get; }

    /// <summary>
    /// The request-abort token is passed to the provider's async calls and to discovery, so a
    /// client disconnect cancels them; the resulting exception ends in the catch block as a 400.
    /// </summary>
    private CancellationToken Aborted => HttpContext.RequestAborted;

    /// <summary>
    /// Persons created by Convert carry this source name, and LoadOrionPersons matches existing
    /// persons only within this source.
    /// </summary>
    internal const string ClassSourceName = "orion";

    public AnalyticsServerController(IServerProvider serverProvider)
    {
        ServerProvider = serverProvider ?? throw new ArgumentNullException(nameof(serverProvider));
    }

    [HttpPost("connect")]
    public IActionResult ConnectAnalyticServers([FromBody] ServerSettings server)
    {
        try
        {
            // A null body or failed validation returns 400 before the provider is touched.
            if (server == null || !Validate(server))
                return BadRequest("Неправильные параметры запроса");

            if (!AddAndConnectAnalyticsServer(server))
                return BadRequest("Не удалось установить соединение с сервером аналитики");

            return Ok();
        }
        catch (Exception exception)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось установить соединение с сервером аналитики",
                exception));
        }
    }

    /// <summary>
    /// All four fields must be non-blank and Port must parse as an int, so "8080" passes and "80a"
    /// fails; DisconnectAnalyticServers relies on this before calling int.Parse.
    /// </summary>
    private static bool Validate(ServerSettings serverSettings)
    {
        if (string.IsNullOrWhiteSpace(serverSettings.Host)) return false;
        if (string.IsNullOrWhiteSpace(serverSettings.Port)) return false;
        if (!int.TryParse(serverSettings.Port, out _)) return false;
        if (string.IsNullOrWhiteSpace(serverSettings.Login)) return false;
        if (string.IsNullOrWhiteSpace(serverSettings.Password)) return false;
        return true;
    }

    [HttpPost("disconnect")]
    public IActionResult DisconnectAnalyticServers([FromBody] ServerSettings server)
    {
        try
        {
            if (server == null || !Validate(server))
                return BadRequest("Неправильные параметры запроса");

            // The marker is built from the same "nva" type string that
            // AddAndConnectAnalyticsServer passes to AddServer, plus host and port.
            ServerProvider.DisconnectServer(Marker.ForServer("nva", server.Host, int.Parse(server.Port)));
            return Ok();
        }
        catch (Exception exception)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось отключиться от сервера аналитики",
                exception));
        }
    }

    [HttpPost("persons")]
    public async Task<IActionResult> LoadOrionPersons([FromBody] TPersonData[] persons)
    {
        try
        {
            // Persons without a photo are skipped. A null array throws here and is returned as a
            // 400 by the catch block.
            var personsWithPhoto = persons.Where(p => p.Photo != null).ToList();

            if (personsWithPhoto.Count == 0)
                return BadRequest("В БД Ориона отсутствуют персоны с фотографиями");

            // The provider's person list is fetched once, before the loop, and is used for every
            // match.
            var allOrionPersons = await ServerProvider.GetPersonsAsync(Aborted);

            foreach (var person in personsWithPhoto)
            {
                // Matching uses the four-byte id that Convert stores in ClassSource, so a person
                // uploaded again replaces the earlier copy and is not duplicated; persons of other
                // sources are left alone.
                var matchedPerson = allOrionPersons.FirstOrDefault(x => x.ClassSource?.SourceName == ClassSourceName && Parse(x) == person.Id);
                // The earlier copy is deleted before the new one is added.
                if (matchedPerson != null)
                    await ServerProvider.DeletePersonAsync(new ModifyObjectRequest {ObjectID = matchedPerson.PersonID}, Aborted);
                await ServerProvider.AddPersonAsync(Convert(person), Aborted);
            }

            return Ok();
        }
        catch (Exception exception)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось загрузить базу персон", exception));
        }
    }

    private PersonData Convert(TPersonData p)
    {
        return new PersonData
        {
            FirstName = p.FirstName,
            MiddleName = p.MiddleName,
            LastName = p.LastName,
            Birthdate = p.BirthDate,
            ClassSource = new ClassSource { SourceName = ClassSourceName, SourceData = BitConverter.GetBytes(p.Id) },
            Gender = Convert(p.Sex),
            Photo = p.Photo,
            Groups = new List<PersonGroup>()
        };
    }

    /// <summary>
    /// Reads the first four bytes of SourceData; fewer than four bytes throws, so it is called only
    /// for persons of this class source.
    /// </summary>
    private static int Parse(PersonData person)
    {
        return BitConverter.ToInt32(person.ClassSource.SourceData);
    }

    [HttpGet("channels")]
    public IActionResult GetChannels()
    {
        try
        {
            IReadOnlyList<IAnalyticsServerChannel> channels = Array.Empty<IAnalyticsServerChannel>();
            // Only analytics servers in the Connected state are read; channels of all of them are
            // gathered into one list.
            var servers = ServerProvider.Servers.OfType<IAnalyticsServer>().Where(s => s.ServerState == ServerState.Connected).ToList();
            foreach (var server in servers)
            {
                if (server?.Channels != null)
                {
                    var serverChannels = server.Channels.OfType<IAnalyticsServerChannel>();
                    // Only channels that report a face module are kept.
                    channels = channels.Concat(serverChannels.Where(ch => ch.HasFaceModule)).ToList();
                }
            }

            return Ok(channels.Select(Convert));
        }
        catch (Exception exception)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось получить каналы серверов аналитики",
                exception));
        }
    }
    
    private ChannelData Convert(IAnalyticsServerChannel channel)
    {
        // The server name comes from the channel's own server, and the marker is sent as its
        // string form.
        return new ChannelData
        {
            ChannelID=channel.ChannelID,
            IsEnabled = channel.IsEnabled,
            Name = channel.Name,
            ServerName = channel.Server.Name,
            Marker = channel.Marker.ToString()
        };
    }

    /// <summary>
    /// Maps the integer sex code: 1 gives Woman and 2 gives Man; 0 and any other value give
    /// UnknownGender.
    /// </summary>
    private static Gender Convert(int gender)
        => gender switch
        {
            0 => Gender.UnknownGender,
            1 => Gender.Woman,
            2 => Gender.Man,
            _ => Gender.UnknownGender
        };


    private bool AddAndConnectAnalyticsServer(ServerSettings settings)
    {
        // A null result from AddServer is reported as a failed connection. The result of
        // ConnectServer is not checked, so true means only that the server was added and a connect
        // was requested.
        var server = ServerProvider.AddServer(settings, "nva");
        if (server == null) return false;
        ServerProvider.ConnectServer(server);
        return true;
    }

    [HttpGet("autosearch")]
    public async Task<IActionResult> AutoSearch()
    {
        try
        {
            var servers = new List<ServerData>();
            var discovery = new ServerDiscovery();

            // The callback runs once for each server found and adds its name, id, host and port
            // with fixed credentials. The collected list is returned after the search completes.
            await discovery.FindAnalyticsServersAsync(server =>
            {
                var data = new ServerData
                {
                    Name = server.Name,
                    ServerID = server.ServerID,
                    Host = server.ServerUri.Host,
                    Port = server.ServerUri.Port,
                    Login = "admin",
                    Password = "admin"
                };
                servers.Add(data);
            }, Aborted).ConfigureAwait(false);

            return Ok(servers);
        }
        catch (Exception exception)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось найти серверы аналитики", exception));
        }
    }
}
