namespace OrionIntegration.Types;

/// <summary>
/// The channels whose realtime analytics events a subscription asks for.
/// </summary>
public class RealtimeAnalyticsFilter
{
    /// <summary>
    /// The subscription streams face events of the listed channels; the object, scene, alarm,
    /// service and test event switches are taken but not streamed.
    /// </summary>
    public RealtimeAnalyticsFilter(IReadOnlyList<ServerChannelsFilter> channels, bool objects, bool scenes,
        bool alarms, bool serviceEvents, bool testEvents)
    {
        Channels = channels;
    }

    public IReadOnlyList<ServerChannelsFilter> Channels { get; }
}

public class ServerChannelsFilter
{
    public ServerChannelsFilter(int channelID)
    {
        ChannelID = channelID;
    }

    public int ChannelID { get; }
}
