// Stand-in for the video server client library: the server's automation (user events and macros).
namespace NetVideo;

public class NetVideoAutomation
{
    private readonly NetVideoServer _server;

    internal NetVideoAutomation(NetVideoServer server) => _server = server;

    public Task<AutomationEvents> GetAllEventsAsync(CancellationToken cancellationToken)
        => _server.GetAsync<AutomationEvents>("automation/events", cancellationToken);

    public async Task<IReadOnlyList<AutomationMacro>> GetAllMacrosAsync(CancellationToken cancellationToken)
        => await _server.GetAsync<List<AutomationMacro>>("automation/macros", cancellationToken).ConfigureAwait(false);
}

public class AutomationEvents
{
    public List<AutomationUserEvent> UserEvents { get; set; } = new();
}

public class AutomationUserEvent
{
    public int UserEventID { get; set; }
    public int Access { get; set; }
    public int MacrosID { get; set; }
}

public class AutomationMacro
{
    public int ID { get; set; }
    public string Name { get; set; }
}
