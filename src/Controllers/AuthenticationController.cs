/*
 * Answers a Basic-authenticated GET on api/auth with 200 when the request carries a server user
 * that has a role in the configuration, and with 401 otherwise.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NetVideo.Analytics.SDK;
using OrionIntegration.Auth;
using OrionIntegration.Configuration;

namespace OrionIntegration.Controllers;

[Authorize(AuthenticationSchemes = "Basic")]
[Route("api/auth")]
public class AuthenticationController : ControllerBase
{
    private IConfigurationManager ConfigManager { get; }
    private ILogger Logger { get; }

    public AuthenticationController(IConfigurationManager appConfigManager, ILogger<AuthenticationController> logger)
    {
        ConfigManager = appConfigManager ?? throw new ArgumentNullException(nameof(appConfigManager));
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    [HttpGet]
    public Task<IActionResult> LoginAsync()
    {
        // Both checks run synchronously, and each result is wrapped in a completed task.
        var serverUser = AuthHelper.GetServerUserFromRequest(HttpContext);
        if (serverUser == null)
            return Task.FromResult<IActionResult>(Unauthorized());
        if (AuthHelper.GetUserRole(ConfigManager, serverUser) == null)
            return Task.FromResult<IActionResult>(Unauthorized());
        return Task.FromResult<IActionResult>(Ok());
    }
}
