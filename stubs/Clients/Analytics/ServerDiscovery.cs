// Stand-in for the face-recognition analytics client library: server discovery over the addresses in NVA_DISCOVERY_ADDRESSES.
using NetVideo.Analytics.SDK.Http;

namespace NetVideo.Analytics.SDK;

public class DiscoveredAnalyticsServer
{
    public string Name { get; set; }
    public string ServerID { get; set; }
    public Uri ServerUri { get; set; }
}

/// <summary>
/// Asks each host:port named (comma-separated) by the NVA_DISCOVERY_ADDRESSES variable for its server
/// info and reports, one call at a time, every one that answers; with no variable nothing is found.
/// </summary>
public class ServerDiscovery
{
    public const string AddressesVariable = "NVA_DISCOVERY_ADDRESSES";

    public async Task FindAnalyticsServersAsync(Action<DiscoveredAnalyticsServer> onFound, CancellationToken cancellationToken)
    {
        var addresses = (Environment.GetEnvironmentVariable(AddressesVariable) ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var http = AnalyticServiceHttp.Create();
        var asks = addresses.Select(a => AskAsync(http, a, cancellationToken)).ToList();
        foreach (var found in await Task.WhenAll(asks).ConfigureAwait(false))
        {
            if (found != null)
            {
                onFound(found);
            }
        }
    }

    private static async Task<DiscoveredAnalyticsServer> AskAsync(AnalyticServiceHttp http, string address, CancellationToken cancellationToken)
    {
        try
        {
            var uri = new Uri($"http://{address}");
            var parameters = new RequestParameters { ServerAddress = uri, Timeout = TimeSpan.FromSeconds(2) };
            var info = await http.Server.GetServerInfoAsync(parameters, cancellationToken).ConfigureAwait(false);
            return new DiscoveredAnalyticsServer { Name = info.Name, ServerID = info.ServerID, ServerUri = uri };
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }
}
