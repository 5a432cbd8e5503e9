// Stand-in for the video server client library's discovery: instead of a network broadcast it asks the
// addresses listed in NETVIDEO_DISCOVERY_ADDRESSES (comma-separated host:port) for their settings.
using Newtonsoft.Json;

namespace NetVideo.Discovery;

public class DiscoveredServer
{
    public string Title { get; set; }
    public string INN { get; set; }
    public string Host { get; set; }
    public ushort Port { get; set; }
}

public class ServerDiscoverySettings
{
    /// <summary>How long to wait for answers.</summary>
    public TimeSpan DiscoverTime { get; set; } = TimeSpan.FromSeconds(5);
    /// <summary>Called once for each server that answered.</summary>
    public Action<DiscoveredServer> OnServerDiscovered { get; set; }
    /// <summary>How many more times an address is asked after a failed try.</summary>
    public int RetryCount { get; set; }
}

public class NetVideoServerDiscovery : IDisposable
{
    public const string AddressesVariable = "NETVIDEO_DISCOVERY_ADDRESSES";
    private readonly HttpClient _http = new();
    private readonly object _report = new();

    /// <summary>Returns when every listed address answered or failed, or when DiscoverTime has passed.</summary>
    public async Task DiscoverAsync(ServerDiscoverySettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var addresses = (Environment.GetEnvironmentVariable(AddressesVariable) ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Parse)
            .ToList();
        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        window.CancelAfter(settings.DiscoverTime);
        await Task.WhenAll(addresses.Select(a => AskAsync(a.Host, a.Port, settings, window.Token))).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
    }

    private async Task AskAsync(string host, ushort port, ServerDiscoverySettings settings, CancellationToken token)
    {
        NetVideoServerSettings found = null;
        for (var attempt = 0; found == null && attempt <= settings.RetryCount && !token.IsCancellationRequested; attempt++)
        {
            try
            {
                if (attempt > 0)
                    await Task.Delay(TimeSpan.FromMilliseconds(500), token).ConfigureAwait(false);
                var json = await _http.GetStringAsync($"http://{host}:{port}/netvideo/discovery", token).ConfigureAwait(false);
                found = JsonConvert.DeserializeObject<NetVideoServerSettings>(json);
            }
            catch (Exception)
            {
                // No answer (yet): try again while tries and time are left.
            }
        }
        if (found == null)
            return;
        lock (_report)
            settings.OnServerDiscovered?.Invoke(new DiscoveredServer { Title = found.Caption, INN = found.Inn, Host = host, Port = port });
    }

    private static (string Host, ushort Port) Parse(string address)
    {
        var colon = address.LastIndexOf(':');
        if (colon <= 0 || !ushort.TryParse(address[(colon + 1)..], out var port))
            throw new FormatException($"{AddressesVariable}: '{address}' is not host:port.");
        return (address[..colon], port);
    }

    public void Dispose() => _http.Dispose();
}
