/*
 * Connects to one analytics server's event stream and republishes each event converted for this
 * integration. RunAsync subscribes to the SDK reader, runs it until it ends or is cancelled, and
 * unsubscribes in a finally block. Each SDK event is wrapped, converted and raised through
 * NewEvent. Events on unknown channels are dropped, and any exception from conversion or from a
 * NewEvent handler goes to BadEvent instead.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NetVideo.Analytics.SDK;
using OrionIntegration.Types;
using AnalyticsEvent = NetVideo.Analytics.SDK.AnalyticsEvent;

namespace OrionIntegration.Services;

internal class EventStream(AnalyticsServer server, EventsStreamFilter filter) : IEventStream
{
    private AnalyticsServer Server { get; } = server ?? throw new ArgumentNullException(nameof(server));

    /// <summary>
    /// Servers that support JWT are read with their bearer token, and all others with the server
    /// user credentials.
    /// </summary>
    private readonly EventsStreamReader _reader = AnalyticsServerFeatures.IsJwtSupported(server) ? new LowMemoryAllocationEventsStreamReader(server.ServerUri, server.Bearer, filter) : new LowMemoryAllocationEventsStreamReader(server.ServerUri, server.ServerUser, filter);
    private readonly AnalyticsEventConverter _eventConverter = new(server);

    public event EventHandler<Types.AnalyticsEvent>? NewEvent;
    public event EventHandler<Exception>? BadEvent;

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        _reader.EventReceived += OnEventReceived;

        try
        {
            await _reader.StartAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _reader.EventReceived -= OnEventReceived;
        }
    }

    private void OnEventReceived(object? sender, AnalyticsEvent sdkEvent)
    {
        var receivedEvent = new ReceivedEvent(sdkEvent);

        OnEventAssembled(receivedEvent);
    }

    private void OnEventAssembled(ReceivedEvent srcEvent)
    {
        try
        {
            var analyticsEvent = _eventConverter.Convert(srcEvent);

            if (analyticsEvent is null)
                return;

            NewEvent?.Invoke(this, analyticsEvent);
        }
        catch (Exception ex)
        {
            // With no BadEvent subscriber, the exception is discarded.
            BadEvent?.Invoke(this, ex);
        }
    }

    public void Dispose()
    {
    }
}

/// <summary>
/// Carries an SDK event into the converter and rejects null at construction.
/// </summary>
internal class ReceivedEvent(AnalyticsEvent ev)
{
    public AnalyticsEvent Ev { get; } = ev ?? throw new ArgumentNullException(nameof(ev));
}
