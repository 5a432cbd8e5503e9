/*
 * API controller for long-lived event streams under api/stream. Two GET endpoints allow anonymous
 * access and stream through EventsStreamWriter. The POST orion-channels endpoint needs Basic
 * authentication with the ExternalAuthService role; it first fetches event types from
 * OrionService, then streams filtered channel events through OrionEventsStreamWriter until the
 * client disconnects or an error occurs.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using OrionIntegration.Configuration;
using OrionIntegration.Events;
using OrionIntegration.Helpers;
using OrionIntegration.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OrionIntegration.Controllers
{
    [Authorize(AuthenticationSchemes = Auth.BasicAuthenticationHandler.AuthenticationScheme)]
    [Route("api/stream")]
    public class SSEController : ControllerBase
    {
        private IEventsPusher EventsPusher { get; }
        private IConfigurationManager ConfigManager { get; }
        private IOrionService OrionService { get; }
        private ILogger<SSEController> Logger { get; }

        public SSEController(IEventsPusher eventsPusher, IConfigurationManager configManager, IOrionService orionService, ILogger<SSEController> logger)
        {
            EventsPusher = eventsPusher ?? throw new ArgumentNullException(nameof(eventsPusher));
            ConfigManager = configManager ?? throw new ArgumentNullException(nameof(configManager));
            OrionService = orionService ?? throw new ArgumentNullException(nameof(orionService));
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// AllowAnonymous overrides the class-level Authorize, so this stream needs no credentials.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        public async Task<IActionResult> StreamEvents()
        {
            try
            {
                using (var writer = new EventsStreamWriter(HttpContext, EventsPusher))
                {
                    await writer.StreamEventsAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; the action returns an EmptyResult whether streaming
                // ended normally or failed.
                Logger.LogError(ex.Message);
            }

            return new EmptyResult();
        }

        [AllowAnonymous]
        [HttpGet("orion")]
        public async Task<IActionResult> StreamOrionEvents()
        {
            try
            {
                using (var writer = new EventsStreamWriter(HttpContext, EventsPusher))
                {
                    await writer.StreamOrionEventsAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
            }

            return new EmptyResult();
        }

        [HttpPost("orion-channels")]
        [Authorize(Roles = Auth.Roles.ExternalAuthService)]
        public async Task<IActionResult> StreamOrionChannelEvents([FromBody]IReadOnlyList<string> eventsStreamFilter)
        {
            Logger.LogInformation("Stream was connected");
            try
            {
                // Event types are fetched before the writer is created, so a disconnected or
                // failing service ends in a 400 response instead of an open stream.
                var events = await GetEventTypes();
                using (var writer = new OrionEventsStreamWriter(HttpContext, EventsPusher, ConfigManager, OrionService, Logger, events))
                {
                    await writer.StreamOrionChannelsEventsAsync(eventsStreamFilter).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Игнорим.
            }
            catch (Exception ex)
            {
                Logger.LogError("Stream was disconnected: " + ex.Message);
                return BadRequest(ex.Message);
            }

            // A cancellation, such as the client closing the stream, is treated as a normal end
            // and reaches this point.
            Logger.LogInformation("Stream was disconnected");
            return new EmptyResult();
        }

        /// <summary>
        /// Returns the service's event types as id-to-description pairs. It throws when the service
        /// is not connected, or when the response carries an error or no result, and the caller
        /// passes those messages on in a 400 response.
        /// </summary>
        private async Task<List<KeyValuePair<int, string>>> GetEventTypes()
        {
            if (!OrionService.IsConnected)
                throw new Exception("Орион не подключен");

            var response = await OrionService.GetEventTypesAsync();
            if (response.Error != null || response.Result == null)
                throw new Exception(ErrorHelper.GetError(response, "Не удалось получить типы событий от Ориона"));

            return response.Result
                .Select(eventType => new KeyValuePair<int, string>(eventType.Id, eventType.Description))
                .ToList();
        }
    }
}
