/*
 * Turns an analytics-server SDK event into this integration's own event type for one server.
 * Convert looks up the analyzer bound to the event's channel, and with no analyzer it returns null
 * so the event is dropped. Otherwise CreateEvent builds the typed event: face identifications go
 * through FaceIdentifiedEventConverter and everything else becomes UnknownAnalyticsEvent. Convert
 * then copies ID, timestamp, region and class confidence onto the result.
 */
using System;
using NetVideo.Analytics.SDK;
using OrionIntegration.Converters;
using OrionIntegration.Types;
using AnalyticsEvent = NetVideo.Analytics.SDK.AnalyticsEvent;
using FaceIdentifiedEvent = NetVideo.Analytics.SDK.FaceIdentifiedEvent;

namespace OrionIntegration.Services;
internal class AnalyticsEventConverter(AnalyticsServer server)
{
    /// <summary>
    /// Сервер аналитики
    /// </summary>
    private AnalyticsServer Server { get; } = server ?? throw new ArgumentNullException(nameof(server));

    /// <summary>
    /// Конвертирует событие аналитики в формат Orion
    /// </summary>
    /// <param name="receivedEvent">Событие сервера аналитики</param>
    /// <returns>Событие аналитики для отправки Ориону</returns>
    public Types.AnalyticsEvent? Convert(ReceivedEvent receivedEvent)
    {
        var srcEvent = receivedEvent.Ev;

        var channelSource = GetMarker(srcEvent);

        // A channel with no analyzer on this server yields null, which callers treat as an event
        // to skip.
        if (channelSource == null) return null;

        var analyticsEvent = CreateEvent(srcEvent, channelSource, Server.Marker);

        // These four fields are set after CreateEvent, so they replace whatever the type-specific
        // converter put there.
        analyticsEvent.ID = srcEvent.ID;
        analyticsEvent.Timestamp = srcEvent.Timestamp;
        analyticsEvent.Region = srcEvent.Region;
        analyticsEvent.ClassConfidence = srcEvent.ClassConfidence;

        return analyticsEvent;
    }

    private Marker GetMarker(AnalyticsEvent srcEvent)
    {
        return Server.GetAnalyzer(srcEvent.ChannelID)?.Marker;
    }

    public static Types.AnalyticsEvent CreateEvent(AnalyticsEvent ev, Marker channelSource, Marker serverMarker)
    {
        var eventType = ev.GetType();

        // The check compares exact runtime types, so a subclass of FaceIdentifiedEvent is also
        // built as an unknown event.
        if (eventType != typeof(FaceIdentifiedEvent))
            return new UnknownAnalyticsEvent(channelSource, serverMarker);

        return FaceIdentifiedEventConverter.Convert(channelSource, serverMarker, (FaceIdentifiedEvent)ev);
    }
}
