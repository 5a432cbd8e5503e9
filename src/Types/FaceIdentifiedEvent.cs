using NetVideo.Analytics.SDK;

namespace OrionIntegration.Types;

/// <summary>
/// A face identified by an analytics channel: PersonID is the analytics server's person record.
/// </summary>
public class FaceIdentifiedEvent : AnalyticsEvent
{
    public FaceIdentifiedEvent(Marker channelMarker, Marker analyticsServerMarker)
        : base(channelMarker, analyticsServerMarker)
    {
    }

    public string PersonID { get; set; }

    public List<PersonGroup> Groups { get; set; }
}
