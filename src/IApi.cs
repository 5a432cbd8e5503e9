/*
 * Builds and runs the ASP.NET Core web host. It registers the configuration, event, Orion and
 * server services as singletons, adds Basic authentication and controllers, and listens on the
 * port taken from the configuration. CreateApplication does all the wiring and returns the built
 * app, so Build only has to run it. A caller can pass configureServices to change registrations
 * before the container is built, and the server provider is resolved at the end so that its
 * construction happens before the app starts serving.
 */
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
    public interface IApi
    {
        void Build();
    }

    /// <summary>
    /// Sets up the services and the web interface, which listens on the configuration's WebApiPort.
    /// </summary>
    public class Api : IApi
    {
        public void Build()
        {
            CreateApplication().Run();
        }

        /// <summary>
        /// configureServices may replace registrations before the application is built.
        /// </summary>
        internal static WebApplication CreateApplication(Action<IServiceCollection>? configureServices = null)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ApplicationName = typeof(Api).Assembly.GetName().Name });
            var services = builder.Services;

            services.AddSingleton<AppConfiguration>();
            // AppConfiguration is registered once, and both interfaces resolve to that same
            // instance, so code that reads the configuration and code that updates it share one
            // state.
            services.AddSingleton<IConfigurationManager>(provider => provider.GetRequiredService<AppConfiguration>());
            services.AddSingleton<IConfigurationProvider>(provider => provider.GetRequiredService<AppConfiguration>());
            services.AddSingleton<Events.IEventsPusher, Events.EventPusher>();
            services.AddSingleton<IOrionService, OrionService>();
            services.AddSingleton<IEventSource, EventSource>();
            services.AddSingleton<IOrionProvider, OrionProvider>();
            services.AddSingleton<IServerProvider, ServerProvider>();
            services.AddHostedService<OrionEventLogService>();
#pragma warning disable CS0618 // BasicAuthenticationHandler takes the clock.
            services.AddSingleton<ISystemClock, SystemClock>();
#pragma warning restore CS0618

            // A null naming policy keeps JSON property names exactly as declared in C# instead of
            // converting them to camelCase.
            services.AddControllers().AddJsonOptions(options => options.JsonSerializerOptions.PropertyNamingPolicy = null);
            services.AddAuthentication(SchemeEx.AvailableSchemes)
                .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>(SchemeEx.AvailableSchemes, null);
            services.AddAuthorization();

            // The port is read from the configuration provider when Kestrel's options are created
            // from the built container, so it reflects the configuration at that moment rather
            // than a value fixed at registration.
            builder.WebHost.ConfigureKestrel(options => options.ListenAnyIP(
                options.ApplicationServices.GetRequiredService<IConfigurationProvider>().CurrentConfiguration.WebApiPort));

            // Runs after every default registration, so a service the callback registers again is
            // the one returned when a single instance is resolved.
            configureServices?.Invoke(services);

            var app = builder.Build();
            // Authentication has to come before authorization so the user is known when
            // authorization is checked.
            app.UseAuthentication();
            app.UseAuthorization();
            app.MapControllers();

            // The server provider connects the configured servers as it is made.
            app.Services.GetRequiredService<IServerProvider>();
            return app;
        }
    }
}
