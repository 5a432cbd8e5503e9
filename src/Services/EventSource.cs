/*
 * Matches access requests from Orion against face identifications from analytics servers and
 * answers each request with confirm or deny. Analytics events arrive through
 * ReceiveAnalyticsEventsAsync and wait in AnalyticsEvents. After Start, a one-second timer polls
 * Orion for confirmation requests, records each new one in OrionEvents and starts TryConfirm for
 * it. TryConfirm retries every 100 ms for up to 15 s, checking the reader-to-channel binding and
 * then the person, and sends a confirm on the first match or a deny on timeout or error. A second
 * timer, started in the constructor, drops entries older than 20 s from both dictionaries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NetVideo.Analytics.SDK;
using OrionIntegration.Configuration;
using OrionIntegration.Helpers;
using Timer = System.Timers.Timer;

namespace OrionIntegration.Services;

public class EventSource : IEventSource
{
    /// <summary>
    /// Token of _cts. Dispose cancels it, which ends ReceiveAnalyticsEventsAsync, the retry waits
    /// in TryConfirm and pending person lookups.
    /// </summary>
    private readonly CancellationToken _ct;
    private const int DelayMs = 100;
    /// <summary>
    /// Serves both as the age limit for incoming Orion requests and as the per-request window in
    /// which a match is searched for.
    /// </summary>
    private const int TimeoutSec = 15;
    /// <summary>
    /// Kept longer than TimeoutSec, so an Orion request stays recorded for its whole 15 s matching
    /// window before it is cleared.
    /// </summary>
    private const int EventClearingTimeoutSec = 20;

    private IOrionService OrionService { get; }
    private IConfigurationManager ConfigManager { get; }
    private ILogger<EventSource> Logger { get; }

    private readonly Timer _timer = new();
    private readonly Timer _eventClearingTimer = new();

    /// <summary>
    /// Keyed by Orion EventId and used to recognise a request already being handled when a later
    /// poll returns it again.
    /// </summary>
    private ConcurrentDictionary<string, Orion.TEvent> OrionEvents { get; set; } = new();
    /// <summary>
    /// Keyed by analytics event ID. TryConfirm scans it and removes an entry once that entry has
    /// confirmed a request.
    /// </summary>
    private ConcurrentDictionary<string, Types.AnalyticsEvent> AnalyticsEvents { get; set; } = new();

    /// <summary>
    /// Guards _servers and reads of the current configuration.
    /// </summary>
    private readonly object _syncRoot = new();
    /// <summary>
    /// Replaced with a new list on each change and never modified in place, so code holding the
    /// reference sees a stable snapshot.
    /// </summary>
    private IReadOnlyList<Types.IAnalyticsServer> _servers = [];

    private readonly CancellationTokenSource _cts = new();

    public EventSource(IOrionService orionService, IConfigurationManager configManager, ILogger<EventSource> logger)
    {
        OrionService = orionService ?? throw new ArgumentNullException(nameof(orionService));
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        ConfigManager = configManager ?? throw new ArgumentNullException(nameof(configManager));
        _ct = _cts.Token;
        InitializeEventClearingTimer();
    }

    public void Start()
    {
        InitializeTimer();
    }

    public void AddServer(AnalyticsServer analyticsServer)
    {
        lock (_syncRoot)
        {
            // Servers are identified by Host, so a second server with the same host is ignored.
            if (_servers?.Select(s => s.Host).Contains(analyticsServer.Host) ?? false)
                return;

            _servers = _servers?.Append(analyticsServer).ToList();

            Logger.LogInformation($"Server added: {analyticsServer.Host}");
        }
    }

    public void RemoveServer(AnalyticsServer analyticsServer)
    {
        lock (_syncRoot)
        {
            if (!_servers?.Select(s => s.Host).Contains(analyticsServer.Host) ?? false)
                return;

            _servers = _servers?.Where(s => s.Host != analyticsServer.Host).ToList();

            Logger.LogInformation($"Analytics server removed: {analyticsServer.Host}");
        }
    }

    public async Task ReceiveAnalyticsEventsAsync(ChannelReader<Types.AnalyticsEvent> channelReader)
    {
        // The loop ends when the channel is completed. Cancellation of _ct throws here, outside
        // the inner try, and ends the method.
        while (await channelReader.WaitToReadAsync(_ct).ConfigureAwait(false))
        {
            try
            {
                while (channelReader.TryRead(out var analyticsEvent))
                {
                    // Overwrites the event's time with the local arrival time, so the 20 s
                    // clearing age counts from when this service got the event.
                    analyticsEvent.Timestamp = DateTime.Now;

                    // If the ID is already present, the first copy is kept and this one is
                    // ignored.
                    if (AnalyticsEvents.TryAdd(analyticsEvent.ID, analyticsEvent))
                    {
                        Logger.LogInformation("Analytics event received");
                    }
                }
            }
            catch (Exception)
            {
                // The failure is logged and reading resumes with the next WaitToReadAsync.
                Logger.LogError("ReceiveAnalyticsEventsAsync failed!");
            }
        }
    }

    private static int Parse(PersonData person)
    {
        // Reads the first four bytes of the source data as an Int32 in machine byte order. Fewer
        // than four bytes throws, which ConfirmPersonID turns into a failed match.
        return BitConverter.ToInt32(person.ClassSource.SourceData);
    }

    private void InitializeTimer()
    {
        _timer.Interval = 1000;
        _timer.Enabled = true;
        _timer.Elapsed += TimerOnElapsed;

        _timer.Start();
    }

    /// <summary>
    /// Raised on a pool thread every second, whether or not the previous run has finished. The
    /// TryAdd on OrionEvents keeps a request returned by overlapping or later polls from being
    /// handled twice. Being async void, the handler has to catch everything itself.
    /// </summary>
    private async void TimerOnElapsed(object sender, System.Timers.ElapsedEventArgs elapsedEventArgs)
    {
        try
        {
            if (_servers is null || _servers.Count == 0)
                return;

            if (!OrionService.IsConnected)
                return;

            var confirmationEventsResponse = await OrionService.GetConfirmationEventsAsync(TimeoutSec);

            if (confirmationEventsResponse.Error is not null || confirmationEventsResponse.Result is null)
            {
                Logger.LogError(ErrorHelper.GetError(confirmationEventsResponse, "Не удалось получить ConfirmationEvents от Ориона"));
                return;
            }

            foreach (var orionEvent in confirmationEventsResponse.Result)
            {
                // Requests dated TimeoutSec or more before now are skipped. For example, one dated
                // now minus 16 s is skipped, while one dated now minus 14 s is processed.
                if (orionEvent.EventDate <= DateTime.Now - TimeSpan.FromSeconds(TimeoutSec))
                    continue;

                if (!OrionEvents.TryAdd(orionEvent.EventId, orionEvent))
                    continue;

                Logger.LogInformation("Confirmation event received");

                // Each request gets its own 15 s deadline. When it passes, TryConfirm stops
                // searching and denies.
                var cts = new CancellationTokenSource(TimeoutSec * 1000);

                // Not awaited, so several requests are matched in parallel while polling goes on.
                TryConfirm(orionEvent, cts.Token);
            }
        }
        catch (Exception)
        {
            Logger.LogError("Orion GetEvents failed!");
        }
    }

    private void TryConfirm(Orion.TEvent orionEvent, CancellationToken token)
    {
        // Because the token is also passed to Task.Run, a token that is already cancelled stops
        // the work from starting at all.
        _ = Task.Run(async () =>
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Works on a snapshot, so events added or removed by other threads during the
                    // scan do not disturb it. A removed event may still be checked once.
                    foreach (var analyticsEvent in AnalyticsEvents.ToList())
                    {
                        // The channel check comes first because it is local, while the person
                        // check calls the analytics server.
                        var isChannelConfirmed = ConfirmChannel(analyticsEvent.Value, orionEvent.ItemId);
                        if (isChannelConfirmed)
                        {
                            // Uses _ct rather than the request token, so a person lookup is not
                            // cut off by the 15 s deadline but does end on Dispose.
                            isChannelConfirmed = await ConfirmPersonID(analyticsEvent.Value, orionEvent.PersonId, _ct);
                        }

                        if (isChannelConfirmed)
                        {
                            var confirmResponse = await OrionService.ConfirmAsync(orionEvent.AccessPointId, orionEvent.ComputerId, orionEvent.PersonId);

                            // A failed confirm is only logged. The event is still consumed and no
                            // deny follows.
                            if (confirmResponse.Error is not null)
                            {
                                Logger.LogError(ErrorHelper.GetError(confirmResponse, "Не удалось отправить подтверждение доступа Ориону"));
                            }

                            // The matched analytics event is used up; the others stay for other
                            // pending requests.
                            AnalyticsEvents.TryRemove(analyticsEvent.Key, out _);
                            return;
                        }
                    }

                    // Ждем DelayMs мс и пробуем снова сравнить ивенты
                    await Task.Delay(DelayMs, _ct);
                }

                // Timeout 
                var denyResponse = await OrionService.DenyAsync(orionEvent.AccessPointId, orionEvent.ComputerId, orionEvent.PersonId);

                // Reached once the request's 15 s token is cancelled without a match.
                if (denyResponse.Error is not null)
                {
                    Logger.LogError(ErrorHelper.GetError(denyResponse, "Не удалось отправить запрет доступа Ориону"));
                }
            }
            catch (Exception exception)
            {
                // Any exception, including the delay being cancelled by Dispose, ends matching and
                // answers the request with a deny.
                Logger.LogError("Не удалось отправить подтверждение доступа Ориону! " + exception.Message);

                var denyResponse = await OrionService.DenyAsync(orionEvent.AccessPointId, orionEvent.ComputerId, orionEvent.PersonId);

                if (denyResponse.Error is not null)
                {
                    Logger.LogError(ErrorHelper.GetError(denyResponse, "Не удалось отправить запрет доступа Ориону"));
                }
            }
        }, token);
    }

    private bool ConfirmChannel(Types.AnalyticsEvent @event, int readerId)
    {
        ChannelBinder? itemChannel;

        lock (_syncRoot)
        {
            // The first binder whose ReaderId equals the Orion ItemId decides the channel. With no
            // binders, or no binder that matches, the check fails.
            itemChannel = ConfigManager.CurrentConfiguration.ChannelBinders?.FirstOrDefault(x => x.ReaderId == readerId);
        }

        if (itemChannel is null) return false;

        var eventSource = @event.Source;
        Logger.LogInformation($"ConfirmChannel: eventSource = {eventSource}, itemChannel.ChannelMarker = {itemChannel.ChannelMarker}");

        // Compared as text, so the string form of the event source must equal the configured
        // ChannelMarker exactly.
        if (eventSource.ToString() == itemChannel.ChannelMarker) return true;

        return false;
    }

    private async Task<bool> ConfirmPersonID(Types.AnalyticsEvent @event, int personID, CancellationToken token)
    {
        try
        {
            Types.IAnalyticsServer? analyticsServer = null;

            lock (_syncRoot)
            {
                if (_servers?.Count != 0)
                {
                    // Takes the first connected server, which need not be the one that produced
                    // the event, so the person ID must resolve on that server.
                    analyticsServer = _servers?.FirstOrDefault(x => x.ServerState == Types.ServerState.Connected);
                }
            }

            if (analyticsServer is null)
                return false;

            // Only face identifications carry a person to check, so other event types never
            // confirm.
            if (@event is not Types.FaceIdentifiedEvent faceIdentifiedEvent)
                return false;

            var person = await analyticsServer.GetPersonAsync(faceIdentifiedEvent.PersonID, token);

            // A person with no ClassSource, or one added from another source, cannot be matched to a
            // card holder, so the check fails.
            if (person.ClassSource?.SourceName != Controllers.AnalyticsServerController.ClassSourceName)
                return false;

            // Matches when the integer stored in the person's source data equals Orion's PersonId.
            return Parse(person) == personID;
        }
        catch (Exception)
        {
            // Any failure, such as an unreachable server or short source data, counts as no match,
            // and TryConfirm keeps polling.
            Logger.LogError("Confirm PersonID failed!");
            return false;
        }
    }

    private void InitializeEventClearingTimer()
    {
        _eventClearingTimer.Interval = 5000;
        _eventClearingTimer.Enabled = true;
        _eventClearingTimer.Elapsed += EventClearingTimerOnElapsed;

        _eventClearingTimer.Start();
    }

    private void EventClearingTimerOnElapsed(object sender, System.Timers.ElapsedEventArgs elapsedEventArgs)
    {
        try
        {
            // Удаляем просроченные Orion события
            foreach (var oe in OrionEvents.Values.Where(e => e.EventDate <= DateTime.Now - TimeSpan.FromSeconds(EventClearingTimeoutSec)))
            {
                // ConcurrentDictionary allows removal while its values are being enumerated.
                OrionEvents.TryRemove(oe.EventId, out _);
            }

            // Удаляем просроченные аналитические события
            foreach (var ae in AnalyticsEvents.Values.Where(e => e.Timestamp <= DateTime.Now - TimeSpan.FromSeconds(EventClearingTimeoutSec)))
            {
                // Age is measured from the local arrival time set in ReceiveAnalyticsEventsAsync.
                AnalyticsEvents.TryRemove(ae.ID, out _);
            }
        }
        catch (Exception)
        {
            Logger.LogError("EventClearingTimerOnElapsed failed!");
        }
    }

    public void Stop()
    {
        // Only polling stops. The clearing timer keeps running until Dispose, and confirmations
        // already started still finish.
        _timer.Elapsed -= TimerOnElapsed;
        _timer.Stop();
    }

    public void Dispose()
    {
        // Cancelled first, so running matchers and the reader loop stop before the timers and
        // collections go away.
        _cts.Cancel();
        _timer.Elapsed -= TimerOnElapsed;
        _timer.Stop();
        _timer.Dispose();

        _eventClearingTimer.Elapsed -= EventClearingTimerOnElapsed;
        _eventClearingTimer.Stop();
        _eventClearingTimer.Dispose();

        OrionEvents.Clear();
        AnalyticsEvents.Clear();

        lock (_syncRoot)
        {
            // With the list null, TimerOnElapsed returns at once and AddServer leaves the list
            // null.
            _servers = null;
        }

        _cts.Dispose();
    }
}
