using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using OrionIntegration.Auth;
using OrionIntegration.Configuration;
using OrionIntegration.Converters;
using OrionIntegration.Services;

namespace OrionIntegration
{
    /// <summary>
    /// Implemented by the part that sets up the web interface; Build is the single entry point it
    /// exposes to callers.
    /// </summary>
    public interface IApi
    {
        void Build();
    }
}
