/*
 * Base type for analytics events tied to a channel marker and an analytics server marker, adding
 * an ID, a detected region and an optional class confidence.
 */
using System.Drawing;
using NetVideo.Analytics.SDK;

namespace OrionIntegration.Types
{
    public abstract class AnalyticsEvent : MarkerEvent, IAnalyticsEntity
    {
        public string ID { get; set; }

        public RectangleF Region { get; set; }

        public float? ClassConfidence { get; set; }

        protected AnalyticsEvent(Marker channelMarker, Marker analyticsServerMarker)
            : base(channelMarker, analyticsServerMarker)
        {
        }
    }

    /// <summary>
    /// Adds nothing to the base class and only makes it instantiable.
    /// </summary>
    public class UnknownAnalyticsEvent : AnalyticsEvent
    {
        public UnknownAnalyticsEvent(Marker channelMarker, Marker analyticsServerMarker)
            : base(channelMarker, analyticsServerMarker)
        {
        }
    }
}
