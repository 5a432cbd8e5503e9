using NetVideo;
using OrionIntegration.Types;

namespace OrionIntegration.Services;

/// <summary>
/// A channel of a video server.
/// </summary>
internal class DominationServerChannel : IServerChannel
{
    public DominationServerChannel(NetVideoChannel channel, DominationServer server)
    {
        Server = server ?? throw new ArgumentNullException(nameof(server));
        ChannelID = channel.ID;
        Name = channel.Name;
        IsEnabled = channel.IsEnabled;
        Marker = Marker.ForCamera(server.Marker, channel.ID);
    }

    public Marker Marker { get; }
    public string Name { get; }
    public IServer Server { get; }
    public int ChannelID { get; }
    public bool IsEnabled { get; }
}
