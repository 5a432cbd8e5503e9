/*
 * Hosted service that polls Orion every second for events and hands each new one to the events
 * pusher. Seen events are kept in a dictionary keyed by EventId, so an event returned by several
 * polls is pushed once while its entry remains. A timer fires every 20 s and removes entries older
 * than 20 s by Orion's server clock. StopAsync cancels the polling loop, while the timer runs
 * until Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OrionIntegration.Events;
using OrionIntegration.Helpers;

namespace OrionIntegration.Services;
public class OrionEventLogService : IHostedService, IDisposable
{
    /// <summary>
    /// Passed to GetAllEventsAsync on every poll.
    /// </summary>
    private const int TimeDiffSec = 15;
    private Timer? _eventClearingTimer;
    private const int EventClearingTimeoutSec = 20;

    private IEventsPusher EventsPusher { get; }
    private IOrionService OrionService { get; }
    private ILogger<OrionEventLogService> Logger { get; }

    private ConcurrentDictionary<string, Orion.TEvent> Events { get; set; } = new();

    private readonly CancellationTokenSource _stopping = new();

    public OrionEventLogService(IEventsPusher eventsPusher, IOrionService orionService,
        ILogger<OrionEventLogService> logger)
    {
        EventsPusher = eventsPusher;
        OrionService = orionService;
        Logger = logger;

        InitializeEventClearingTimer();
    }

    private void InitializeEventClearingTimer()
    {
        // First runs after 20 s and then every 20 s. The async lambda makes the callback async
        // void, so ClearOverdueEventsAsync catches its own errors.
        _eventClearingTimer = new Timer(async _ => await ClearOverdueEventsAsync(), null, TimeSpan.FromSeconds(EventClearingTimeoutSec), TimeSpan.FromSeconds(EventClearingTimeoutSec));
    }

    private async Task ClearOverdueEventsAsync()
    {
        try
        {
            var serverTime = await OrionService.GetServerTimeAsync();

            // Age is taken against Orion's clock rather than the local one. For example, with
            // server time T, an event dated T minus 25 s is removed and one dated T minus 10 s is
            // kept. The list is a snapshot taken before any removal.
            foreach (var te in Events.Values.Where(e => e.EventDate <= serverTime.Result - TimeSpan.FromSeconds(EventClearingTimeoutSec)).ToList())
            {
                Events.TryRemove(te.EventId, out _);
            }
        }
        catch (Exception e)
        {
            Logger.LogError(e, "ClearOverdueEventsAsync failed!");
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Polling starts in the background so StartAsync returns at once and host startup is not
        // held up; it runs until StopAsync.
        _ = Task.Run(async () => { await StartEventReceiving(_stopping.Token); }, cancellationToken);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Cancelling ends the loop either at its next check or by making the pending Task.Delay
        // throw.
        _stopping.Cancel();
        return Task.CompletedTask;
    }

    private async Task StartEventReceiving(CancellationToken cancellationToken)
    {
        while (true)
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            // ReceiveEvents logs its own failures, so a failed poll does not end the loop.
            await ReceiveEvents();
            await Task.Delay(1000, cancellationToken);
        }
    }

    private async Task ReceiveEvents()
    {
        try
        {
            if (!OrionService.IsConnected)
                return;

            var eventsResponse = await OrionService.GetAllEventsAsync(TimeDiffSec);

            if (eventsResponse.Error is not null || eventsResponse.Result is null)
            {
                Logger.LogError(ErrorHelper.GetError(eventsResponse, "Не удалось получить Events от Ориона"));
                return;
            }

            foreach (var orionEvent in eventsResponse.Result)
            {
                // An EventId already held is skipped, so that event is not pushed again.
                if (!Events.TryAdd(orionEvent.EventId, orionEvent))
                    continue;

                EventsPusher.ProcessOrion(orionEvent);
            }
        }
        catch (Exception e)
        {
            Logger.LogError(e.Message);
        }
    }

    public void Dispose()
    {
        // The timer is stopped here rather than in StopAsync, so clearing continues until
        // disposal.
        _eventClearingTimer?.Dispose();
        _stopping.Dispose();
    }
}
