// Stand-in for the video server client library: the server's settings and channel list.
using System.Collections.ObjectModel;

namespace NetVideo;

public class NetVideoServerSettings
{
    public string Inn { get; set; }
    public string Caption { get; set; }
}

public class NetVideoChannel
{
    public int ID { get; set; }
    public string Name { get; set; }
    public bool IsEnabled { get; set; }
}

public class NetVideoChannels : ReadOnlyCollection<NetVideoChannel>
{
    public NetVideoChannels(IList<NetVideoChannel> channels) : base(channels)
    {
    }
}
