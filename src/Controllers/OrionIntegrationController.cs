/*
 * Exposes the Orion integration over HTTP under api/orion: connect and disconnect go through
 * IOrionProvider, while the status check and every lookup go through IOrionService. Most async
 * lookups await a service result that carries Error and Result. They answer 400 with an
 * ErrorHelper message when Error is set or, for most of them, when Result is null, and otherwise
 * return 200 with Result. Thrown exceptions become 400 with a fixed Russian message. The exception
 * is the connection endpoint, which answers false instead. The controller keeps no state beyond
 * its two injected dependencies.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using OrionIntegration.Helpers;
using OrionIntegration.Services;
using OrionIntegration.Types;
using System.Threading.Channels;
using Orion;

namespace OrionIntegration.Controllers;

/// <summary>
/// The Basic scheme applies to every action below; none opts out, so each endpoint needs Basic
/// credentials.
/// </summary>
[Authorize(AuthenticationSchemes = "Basic")]
[Route("api/orion")]
public class OrionIntegrationController : ControllerBase
{
    /// <summary>
    /// Get-only and assigned once in the constructor, so every request handled by this instance
    /// uses the same service.
    /// </summary>
    private IOrionService OrionService { get; }
    private IOrionProvider OrionProvider { get; }
    public OrionIntegrationController(IOrionService orionService, IOrionProvider orionProvider)
    {
        // These null guards make a missing registration fail when the controller is built, not
        // later inside an action's try block where it would surface as a 400.
        OrionService = orionService ?? throw new ArgumentNullException(nameof(orionService));
        OrionProvider = orionProvider ?? throw new ArgumentNullException(nameof(orionProvider));
    }
    
    /// <summary>
    /// The body is passed to the provider as is. A missing or malformed body can bind to null, which
    /// the provider refuses; any exception it throws becomes a 400.
    /// </summary>
    [HttpPost("connect")]
    public IActionResult ConnectOrion([FromBody] OrionSettings orionSettings)
    {
        try
        {
            OrionProvider.Connect(orionSettings);
            return Ok();
        }
        catch (Exception ex)
        {
            // The fixed message and the exception are combined by ErrorHelper.GetError; every
            // catch block below uses this message-plus-exception overload.
            return BadRequest(ErrorHelper.GetError("Не удалось установить соединение с Орионом", ex));
        }
    }
    /// <summary>
    /// Takes no input; whatever the provider throws while disconnecting is turned into a 400 rather
    /// than a server error.
    /// </summary>
    [HttpPost("disconnect")]
    public IActionResult DisconnectOrion()
    {
        try
        {
            OrionProvider.Disconnect();
            return Ok();
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось отключиться от Орион", ex));
        }
    }

    [HttpGet("status")]
    public IActionResult OrionStatus()
    {
        try
        {
            // The boolean is returned as the whole response body, so a caller gets true or false,
            // not an object.
            return Ok(OrionService.IsConnected);
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось получить состояние подключения к Ориону", ex));
        }
    }
    

    [HttpGet("persons")]
    public async Task<IActionResult> GetPersonsAsync()
    {
        try
        {
            var result = await OrionService.GetPersonsWithPhotoAsync();
            // Only Error is checked here, so a null Result with no Error is passed to Ok
            // unchanged.
            if (result.Error != null)
                return BadRequest(ErrorHelper.GetError(result, "Не удалось получить список персон из Орион"));

            return Ok(result.Result);
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось получить список персон из Орион", ex));
        }
    }

    [HttpGet("reader-items")]
    public async Task<IActionResult> GetReaderItemsAsync()
    {
        try
        {
            var result = await OrionService.GetReaderItemsAsync();
            // As with persons, only Error is checked, so a null Result without an error goes out
            // as a success.
            if (result.Error != null)
                return BadRequest(ErrorHelper.GetError(result, "Не удалось получить считыватели от Орион"));

            return Ok(result.Result);
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось получить считыватели от Орион", ex));
        }
    }
        
    [HttpGet("event-types")]
    public async Task<IActionResult> GetEventTypesAsync()
    {
        try
        {
            var result = await OrionService.GetEventTypesAsync();
            // Result must also be non-null because it is projected next; Select on null would
            // throw ArgumentNullException and land in the catch instead.
            if (result.Error != null || result.Result == null)
                return BadRequest(ErrorHelper.GetError(result, "Не удалось получить типы событий от Орион"));

            // ToList runs the projection here, inside the try, so a failure in Convert becomes
            // this endpoint's 400. A deferred query would be enumerated later, during
            // serialization.
            return Ok(result.Result.Select(Convert).ToList());
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось получить типы событий от Орион", ex));
        }
    }

    /// <summary>
    /// Builds the option label from the description, adding the comments in parentheses only when
    /// they are neither null nor empty. For example, Description "Door opened" with Comments "forced"
    /// gives "Door opened (forced)".
    /// </summary>
    static OptionType Convert(OrionEventType eventType)
    {
        // Id is copied as is. Concatenating a null Description yields an empty string, so
        // Description null with Comments "forced" gives " (forced)".
        return new OptionType
        {
            Id = eventType.Id,
            Name = eventType.Description + (string.IsNullOrEmpty(eventType.Comments) ? "" : $" ({eventType.Comments})") 
        };
    }
        
    [HttpGet("devices")]
    public async Task<IActionResult> GetDevicesAsync()
    {
        try
        {
            var result = await OrionService.GetDevicesAsync();
            if (result.Error != null || result.Result == null)
                return BadRequest(ErrorHelper.GetError(result, "Не удалось получить устройства от Орион"));

            return Ok(result.Result);
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось получить устройства от Орион", ex));
        }
    }
        
    /// <summary>
    /// The route has no type constraint and the action checks no model state, so a segment that is
    /// not an integer leaves deviceId at 0 and the call still goes ahead.
    /// </summary>
    [HttpGet("device-items/{deviceId}")]
    public async Task<IActionResult> GetDeviceItemsAsync([FromRoute] int deviceId)
    {
        try
        {
            // deviceId reaches the service unchecked; zero or negative values are not rejected
            // here.
            var result = await OrionService.GetDeviceItemsAsync(deviceId);
            if (result.Error != null || result.Result == null)
                return BadRequest(ErrorHelper.GetError(result, "Не удалось получить элементы устройства от Орион"));

            return Ok(result.Result);
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось получить элементы устройства от Орион", ex));
        }
    }

    [HttpGet("sections")]
    public async Task<IActionResult> GetSectionsAsync()
    {
        try
        {
            var result = await OrionService.GetSectionsAsync();
            if (result.Error != null || result.Result == null)
                return BadRequest(ErrorHelper.GetError(result, "Не удалось получить разделы от Орион"));

            return Ok(result.Result);
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось получить разделы от Орион", ex));
        }
    }
        
    [HttpGet("section-groups")]
    public async Task<IActionResult> GetSectionGroupsAsync()
    {
        try
        {
            var result = await OrionService.GetSectionGroupsAsync();
            if (result.Error != null || result.Result == null)
                return BadRequest(ErrorHelper.GetError(result, "Не удалось получить группы разделов от Орион"));

            return Ok(result.Result);
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось получить группы разделов от Орион", ex));
        }
    }

    [HttpGet("item-types")]
    public IActionResult GetItemTypes()
    {
        try
        {
            // A synchronous call with no result wrapper, so only a thrown exception produces a
            // 400.
            var itemTypes = OrionService.GetItemTypes();
            return Ok(itemTypes);
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось получить типы устройств от Орион", ex));
        }
    }
            
    [HttpGet("computers")]
    public async Task<IActionResult> GetComputersAsync()
    {
        try
        {
            var result = await OrionService.GetComputersAsync();
            if (result.Error != null || result.Result == null)
                return BadRequest(ErrorHelper.GetError(result, "Не удалось получить компьютеры от Орион"));

            return Ok(result.Result);
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось получить компьютеры от Орион", ex));
        }
    }
            
    [HttpGet("entry-points")]
    public async Task<IActionResult> GetEntryPointsAsync()
    {
        try
        {
            var result = await OrionService.GetEntryPointsAsync();
            if (result.Error != null || result.Result == null)
                return BadRequest(ErrorHelper.GetError(result, "Не удалось получить точки доступа от Орион"));

            return Ok(result.Result);
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось получить точки доступа от Орион", ex));
        }
    }
            
    [HttpGet("access-zones")]
    public async Task<IActionResult> GetAccessZonesAsync()
    {
        try
        {
            var result = await OrionService.GetAccessZonesAsync();
            if (result.Error != null || result.Result == null)
                return BadRequest(ErrorHelper.GetError(result, "Не удалось получить зоны доступа от Орион"));

            return Ok(result.Result);
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось получить зоны доступа от Орион", ex));
        }
    }

    [HttpGet("person-names")]
    public async Task<IActionResult> GetPersonNamesAsync()
    {
        try
        {
            // Unlike the persons endpoint, this one uses the variant without photos and also
            // rejects a null Result.
            var result = await OrionService.GetPersonsWithoutPhotoAsync();
            if (result.Error != null || result.Result == null)
                return BadRequest(ErrorHelper.GetError(result, "Не удалось получить сотрудников от Орион"));

            return Ok(result.Result);
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось получить сотрудников от Орион", ex));
        }
    }

    [HttpGet("pass-modes")]
    public IActionResult GetPassModes()
    {
        try
        {
            // Like item types, the value is returned directly and only an exception turns into a
            // 400.
            var passModes = OrionService.GetPassModes();
            return Ok(passModes);
        }
        catch (Exception ex)
        {
            return BadRequest(ErrorHelper.GetError("Не удалось получить режимы прохода от Орион", ex));
        }
    }
    
    [HttpGet("connection")]
    public async Task<IActionResult> GetReplServiceAsync()
    {
        try
        {
            // The value is returned without checking any error or null, unlike the wrapped lookups
            // above.
            var result = await OrionService.GetReplServiceAsync();
            return Ok(result);
        }
        catch (Exception)
        {
            // Any failure, whatever its cause, is reported as 200 with body false, so callers
            // cannot tell a thrown exception from a false result.
            return Ok(false);
        }
    }
}
