using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OrionIntegration;
using OrionIntegration.Configuration;

namespace Tests;

/// <summary>
/// The configuration of a test: its own folder (field initializers run before the base constructor
/// reads the file names), and a free port for the web interface when no file is there.
/// </summary>
public class TestConfiguration(string folder, int port, ILogger<IConfigurationManager> logger) : AppConfiguration(logger)
{
    private readonly string _folder = folder;
    private readonly int _port = port;

    protected override string ConfigFileName => Path.Combine(_folder, "server_config.json");
    protected override string BackupConfigFileName => Path.Combine(_folder, "server_config_backup.json");
    protected override ServerConfig CreateDefaultConfigurationFile() => new() { WebApiPort = _port };
}

/// <summary>
/// The back end as the program wires it, on 127.0.0.1, with a configuration folder of its own.
/// </summary>
public sealed class BackEnd : IAsyncDisposable
{
    private readonly WebApplication _app;

    public string Folder { get; }
    public HttpClient Admin { get; }
    public IServiceProvider Services => _app.Services;

    private BackEnd(string folder)
    {
        Folder = folder;
        var port = FreePort();
        _app = Api.CreateApplication(services =>
        {
            services.AddLogging(logging => logging.ClearProviders());
            services.AddSingleton(provider => (AppConfiguration)new TestConfiguration(folder, port,
                provider.GetRequiredService<ILogger<IConfigurationManager>>()));
        });
        var config = _app.Services.GetRequiredService<IConfigurationProvider>().CurrentConfiguration;
        BaseAddress = new Uri($"http://127.0.0.1:{config.WebApiPort}/");
        Admin = Client("admin", "admin");
    }

    public Uri BaseAddress { get; }

    public static async Task<BackEnd> StartAsync(string folder = null)
    {
        folder ??= Directory.CreateTempSubdirectory("backend-test").FullName;
        var backEnd = new BackEnd(folder);
        await backEnd._app.StartAsync();
        return backEnd;
    }

    public HttpClient Client(string login, string password)
    {
        var client = new HttpClient { BaseAddress = BaseAddress, Timeout = TimeSpan.FromSeconds(60) };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{login}:{password}")));
        return client;
    }

    /// <summary>
    /// Connects the access-control stand-in through the route and waits for the status.
    /// </summary>
    public async Task ConnectOrionAsync(StandInHost standIn, string password = "orion123")
    {
        var response = await Admin.PostAsJsonAsync("api/orion/connect",
            new { Host = "127.0.0.1", Port = standIn.Port.ToString(), Login = "admin", Password = password });
        response.EnsureSuccessStatusCode();
        await Wait.UntilAsync(async () => await Admin.GetFromJsonAsync<bool>("api/orion/status"));
    }

    /// <summary>
    /// Connects the analytics stand-in through the route and waits for its channels.
    /// </summary>
    public async Task ConnectAnalyticsAsync(StandInHost standIn)
    {
        var response = await Admin.PostAsJsonAsync("api/analytics/connect",
            new { Host = "127.0.0.1", Port = standIn.Port.ToString(), Login = "admin", Password = "admin" });
        response.EnsureSuccessStatusCode();
        await Wait.UntilAsync(async () => (await Admin.GetStringAsync("api/analytics/channels")).Contains("/cam/"));
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>
/// The stand-in server with the sample data file, in this process on 127.0.0.1.
/// </summary>
public sealed class StandInHost : IAsyncDisposable
{
    private readonly WebApplication _app;

    public int Port { get; }
    public HttpClient Http { get; }

    private StandInHost(int port)
    {
        Port = port;
        _app = StandIn.StandInServer.Build(["--urls", $"http://127.0.0.1:{port}", "--data", "data.json", "--Logging:LogLevel:Default=None"]);
        // The analytics stand-in's own credentials, for reading what it keeps.
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:admin")));
    }

    /// <summary>
    /// configure may add middleware in front of the stand-in's routes.
    /// </summary>
    public static async Task<StandInHost> StartAsync(int port = 0, Action<WebApplication> configure = null)
    {
        var host = new StandInHost(port == 0 ? BackEnd.FreePort() : port);
        configure?.Invoke(host._app);
        await host._app.StartAsync();
        return host;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

public static class Wait
{
    /// <summary>
    /// Polls until the condition holds, failing after the timeout.
    /// </summary>
    public static async Task UntilAsync(Func<Task<bool>> condition, int seconds = 20)
    {
        var deadline = DateTime.Now.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.Now > deadline)
                throw new TimeoutException("The condition did not hold in time");
            await Task.Delay(200);
        }
    }
}
