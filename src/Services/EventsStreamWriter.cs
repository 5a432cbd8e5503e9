/*
 * Serves Server-Sent Events over an ASP.NET Core response. Each method sets the text/event-stream
 * content type and status 200 and flushes. It then forwards every non-null event from the pusher
 * until the sequence ends or the client disconnects. StreamEventsAsync takes the general event
 * feed from Observe, and StreamOrionEventsAsync takes the feed from ObserveOrion. Writing each
 * event is left to EventSender.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using OrionIntegration.Events;

namespace OrionIntegration.Services;

public class EventsStreamWriter(
    HttpContext httpContext,
    IEventsPusher eventsPusher)
    : IEventStreamWriter, IDisposable
{
    private IEventsPusher EventsPusher { get; } = eventsPusher ?? throw new ArgumentNullException(nameof(eventsPusher));
    
    private const string TextEventStream = "text/event-stream";
    private readonly HttpContext _httpContext = httpContext ?? throw new ArgumentNullException(nameof(httpContext));

    public async Task StreamEventsAsync()
    {
        // RequestAborted is cancelled when the client disconnects, which ends both the
        // subscription and any pending write.
        var cancellationToken = _httpContext.RequestAborted;
        var response = _httpContext.Response;
        // Adding a header that already exists throws, so only one stream method can run per
        // response.
        response.Headers.Add("Content-Type", TextEventStream);

        response.StatusCode = 200; // OK
        // Flushing before the first event commits the headers and status, so the client sees the
        // stream open even when no event arrives for a while.
        await response.Body.FlushAsync(cancellationToken).ConfigureAwait(false);
        
        var events = EventsPusher.Observe(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
        
        await foreach (var @event in events)
        {
            if (@event == null) 
                continue;
            
            await EventSender.SendEventsAsync(@event, _httpContext, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task StreamOrionEventsAsync()
    {
        var cancellationToken = _httpContext.RequestAborted;
        var response = _httpContext.Response;
        response.Headers.Add("Content-Type", TextEventStream);

        response.StatusCode = 200; // OK
        await response.Body.FlushAsync(cancellationToken).ConfigureAwait(false);
        
        var events = EventsPusher.ObserveOrion(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
        
        await foreach (var @event in events)
        {
            if (@event == null) 
                continue;
            
            await EventSender.SendEventsAsync(@event, _httpContext, cancellationToken).ConfigureAwait(false);
        }
    }
    
    public void Dispose()
    {
    }
}
