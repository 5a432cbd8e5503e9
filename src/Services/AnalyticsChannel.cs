using NetVideo.Analytics.SDK;
using OrionIntegration.Types;

namespace OrionIntegration.Services;

/// <summary>
/// A channel of an analytics server, as its channel info describes it.
/// </summary>
internal class AnalyticsChannel : IAnalyticsServerChannel
{
    public AnalyticsChannel(ChannelInfo info, AnalyticsServer server)
    {
        Server = server ?? throw new ArgumentNullException(nameof(server));
        ChannelID = info.ChannelID;
        Name = info.Name;
        IsEnabled = info.IsEnabled;
        HasFaceModule = info.HasFaceModule;
        Marker = Marker.ForCamera(server.Marker, info.ChannelID);
    }

    public Marker Marker { get; }
    public string Name { get; }
    public IServer Server { get; }
    public int ChannelID { get; }
    public bool IsEnabled { get; }
    public bool HasFaceModule { get; }
}
