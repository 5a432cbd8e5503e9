using Microsoft.Extensions.Logging;
using OrionIntegration.Helpers;
using OrionIntegration.Types;

namespace OrionIntegration.Services;

/// <summary>
/// Makes the realtime subscriptions of one analytics server; each ends when the server stops, that
/// is when the lifetime from Start is disposed by Stop.
/// </summary>
internal class ServerAnalytics : IServerAnalytics
{
    private AnalyticsServer Server { get; }
    private Lifetime _lifetime = new();

    public ServerAnalytics(AnalyticsServer server)
    {
        Server = server ?? throw new ArgumentNullException(nameof(server));
    }

    public void Start()
    {
        _lifetime.Dispose();
        _lifetime = new Lifetime();
    }

    public void Stop()
    {
        _lifetime.Dispose();
    }

    public IRealtimeAnalyticsSubscription CreateSubscription(ILogger logger)
    {
        return new RealtimeAnalyticsSubscription(Server, logger, _lifetime.Token);
    }
}
