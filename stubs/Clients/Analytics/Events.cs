// Stand-in for the face-recognition analytics client library: events and event-stream filters.
using System.Drawing;

namespace NetVideo.Analytics.SDK;

public enum EventType
{
    Unknown = 0,
    FaceIdentified = 1
}

public class AnalyticsEvent
{
    public string ID { get; set; }
    public DateTime Timestamp { get; set; }
    public RectangleF Region { get; set; }
    public float? ClassConfidence { get; set; }
    public int ChannelID { get; set; }
}

public class FaceIdentifiedEvent : AnalyticsEvent
{
    public string PersonID { get; set; }
    public List<PersonGroup> Groups { get; set; } = new();
}

public class FilterEventSettings
{
    public EventType EventType { get; set; }
}

public class ChannelFilter
{
    public int ChannelID { get; set; }
    public List<FilterEventSettings> Events { get; set; } = new();
    /// <summary>Object classes to report; null means none.</summary>
    public List<string> Objects { get; set; }
}

public class ServiceEventsFilter
{
    public bool Parking { get; set; }
}

public class AlarmEventsFilter
{
    public bool CodeAlarmEvents { get; set; }
}

public class EventPropertiesFilter
{
    public bool IncludeTest { get; set; }
}

public class EventsStreamFilter
{
    public List<ChannelFilter> ChannelFilters { get; set; } = new();
    public ServiceEventsFilter ServiceEventsFilter { get; set; } = new();
    public AlarmEventsFilter AlarmEvents { get; set; } = new();
    public EventPropertiesFilter EventPropertiesFilter { get; set; } = new();
}
