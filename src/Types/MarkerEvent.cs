namespace OrionIntegration.Types;

/// <summary>
/// An event of a server entity: Source is the marker that identifies the event in the
/// integration, OriginalSource the marker it was first reported by.
/// </summary>
public abstract class MarkerEvent : IServerEvent
{
    protected MarkerEvent(Marker source, Marker originalSource)
    {
        Source = source;
        OriginalSource = originalSource;
    }

    public Marker Source { get; }

    public Marker OriginalSource { get; }

    public DateTime Timestamp { get; set; }
}
