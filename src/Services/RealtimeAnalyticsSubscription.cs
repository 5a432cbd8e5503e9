/*
 * Turns channel filters into a live stream of face-identified analytics events. Set converts the
 * filter, drops empty ones and posts the result into a one-slot filter channel. The first accepted
 * Set starts ApplyFiltersAsync, which reads that channel, ignores a filter equal to the running
 * one, and otherwise stops the running FilterOperation before starting a new one. Each
 * FilterOperation runs ReceiveEventsAsync, which opens a fresh event stream after read timeouts
 * and pushes events into a bounded channel read through Events. A server disconnect or Dispose
 * calls Stop, which completes both channels.
 */
using Microsoft.Extensions.Logging;
using NetVideo.Analytics.SDK;
using Newtonsoft.Json;
using OrionIntegration.Helpers;
using OrionIntegration.Types;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using AnalyticsEvent = OrionIntegration.Types.AnalyticsEvent;

namespace OrionIntegration.Services
{
    public class RealtimeAnalyticsSubscription : IRealtimeAnalyticsSubscription
    {
        /// <summary>
        /// At most 10 unread events are buffered; OnNewEvent drops events beyond that instead of
        /// waiting.
        /// </summary>
        private const int MaxEventCapacity = 10;
        /// <summary>
        /// Only the newest pending filter matters: with DropOldest, a Set made before the loop
        /// reads replaces the pending one, e.g. Set A then Set B leaves only B to apply.
        /// </summary>
        private const int MaxFilterCapacity = 1;

        private readonly AnalyticsServer _analyticsServer;
        private readonly CancellationToken _serverDisconnected;
        private readonly IDisposable _disconnectedSub;
        private Microsoft.Extensions.Logging.ILogger _eventLogger;

        public RealtimeAnalyticsSubscription(
            AnalyticsServer analyticsServer, Microsoft.Extensions.Logging.ILogger logger, CancellationToken serverDisconnected)
        {
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _eventLogger = logger;
            _analyticsServer = analyticsServer ?? throw new ArgumentNullException(nameof(analyticsServer));

            _serverDisconnected = serverDisconnected;
            // If the token is already cancelled, Register runs Stop at once and the channels start
            // completed; field initializers have run by then, so both channels exist.
            _disconnectedSub = _serverDisconnected.Register(Stop);
        }

        private Microsoft.Extensions.Logging.ILogger Logger { get; }
        private Marker ServerMarker => _analyticsServer.Marker;

        public ChannelReader<AnalyticsEvent> Events => _eventsChannel.Reader;

        private readonly Channel<EventsStreamFilter> _streamFilterOperations = Channel.CreateBounded<
            EventsStreamFilter>(new BoundedChannelOptions(MaxFilterCapacity)
            {
                SingleReader = true,
                SingleWriter = true,
                AllowSynchronousContinuations = false,
                FullMode = BoundedChannelFullMode.DropOldest
            });

        private readonly Channel<AnalyticsEvent> _eventsChannel = Channel.CreateBounded<AnalyticsEvent>(
            new BoundedChannelOptions(MaxEventCapacity)
            {
                SingleReader = true,
                SingleWriter = true,
                AllowSynchronousContinuations = false,
                FullMode = BoundedChannelFullMode.Wait
            });

        /// <summary>
        /// Stays the completed task until the first accepted Set starts the filter loop; it is
        /// never reset, so the loop starts only once per instance.
        /// </summary>
        private Task _filterProcessingTask = Task.CompletedTask;

        public void Set(RealtimeAnalyticsFilter filter)
        {
            if (filter == null)
            {
                throw new ArgumentNullException(nameof(filter));
            }

            if (filter.Channels == null)
            {
                throw new ArgumentNullException(nameof(filter.Channels));
            }

            // Only the channel IDs of the incoming filter are used; every channel is narrowed to
            // face-identified events.
            var faceIdentifiedFilter = ToFaceIdentifiedFilter(filter.Channels);

            // A filter judged empty is ignored entirely: it neither starts the loop nor stops a
            // running stream.
            if (faceIdentifiedFilter.IsEmpty())
            {
                return;
            }

            Log("Set new filter", ServerMarker, Logger);

            // The loop is started before the filter is written; it waits on the channel, so the
            // write below is still picked up.
            if (ReferenceEquals(_filterProcessingTask, Task.CompletedTask))
            {
                _filterProcessingTask = ApplyFiltersAsync();
            }

            // Under DropOldest TryWrite never fails for lack of room; after Stop has completed the
            // channel it returns false and the filter is discarded.
            _streamFilterOperations.Writer.TryWrite(faceIdentifiedFilter);
        }

        public static EventsStreamFilter ToFaceIdentifiedFilter(IReadOnlyList<ServerChannelsFilter> channels)
        {
            // Channels with IDs 3 and 7 give two channel filters, each with one FaceIdentified
            // event and no object filter; an empty list gives no channel filters.
            var filter = new EventsStreamFilter
            {
                ChannelFilters = channels.Select(x => new ChannelFilter
                {
                    ChannelID = x.ChannelID,
                    Events = new List<FilterEventSettings>
                    {
                        new FilterEventSettings
                        {
                            EventType = EventType.FaceIdentified
                        }
                    },
                    Objects = null
                }).Where(x => x.Events.Count > 0).ToList()
            };
            return filter;
        }

        private async Task ReceiveEventsAsync(EventsStreamFilter eventsStreamFilter, Microsoft.Extensions.Logging.ILogger logger,
            CancellationToken cancellationToken)
        {
            // Repeats only when RunOnceAsync reports false, which happens on a read timeout; every
            // other outcome ends the loop. The filter is logged on each attempt.
            while (true)
            {
                Log("Start receive events", ServerMarker, Logger);
                Log(eventsStreamFilter.AsString(), ServerMarker, Logger);

                if (await RunOnceAsync(eventsStreamFilter, logger, cancellationToken).ConfigureAwait(false))
                {
                    Log("End receive events", ServerMarker, Logger);
                    break;
                }

                Log("Continue receive events", ServerMarker, Logger);
            }
        }

        private async Task<bool> RunOnceAsync(EventsStreamFilter eventsStreamFilter, Microsoft.Extensions.Logging.ILogger logger,
            CancellationToken cancellationToken)
        {
            // Each attempt builds a fresh EventStream with the same filter.
            IEventStream eventsStream = new EventStream(_analyticsServer, eventsStreamFilter);

            // The catch clauses below are tried in order: a socket interruption ends quietly, a
            // web timeout is logged and retried, any other IOException ends quietly only if
            // cancellation was requested, and the rest fall to the general handler.
            try
            {
                eventsStream.NewEvent += OnNewEvent;
                eventsStream.BadEvent += OnBadEvent;

                await eventsStream.RunAsync(cancellationToken).ConfigureAwait(false);

                return true;
            }
            catch (IOException ex) when (IsReaderInterruptionException(ex))
            {
                return true;
            }
            catch (IOException ex) when (IsReadTimeoutException(ex))
            {
                Logger.LogError(ex.Message);
                return false;
            }
            catch (IOException) when (cancellationToken.IsCancellationRequested)
            {
                return true;
            }
            catch (OperationCanceledException)
            {
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
                // An unexpected failure is logged, reported to the analytics server, and ends the
                // loop without a retry.
                _analyticsServer.OnRealtimeEventSubscriptionFailed();
                return true;
            }
            finally
            {
                // Handlers are removed on every path, so a discarded stream no longer feeds this
                // subscription.
                eventsStream.NewEvent -= OnNewEvent;
                eventsStream.BadEvent -= OnBadEvent;
            }
        }

        private static bool IsReadTimeoutException(IOException ex)
        {
            return ex.InnerException is WebException webException
                && webException.Status == WebExceptionStatus.Timeout;
        }

        private static bool IsReaderInterruptionException(IOException ex)
        {
            return ex.InnerException is SocketException socketException
                && socketException.SocketErrorCode == SocketError.Interrupted;
        }

        private void OnNewEvent(object sender, AnalyticsEvent ev)
        {
            try
            {
                // Uses local time at the moment of receipt, not a time carried by the event.
                var description = $"[{DateTime.Now}] {ev.ID} {ev.GetType().Name}";
                Log(description, ServerMarker, _eventLogger);

                // TryWrite returns false both when 10 events are unread and after Stop has
                // completed the channel; either way the event is dropped and logged as an
                // overflow.
                if (!_eventsChannel.Writer.TryWrite(ev))
                {
                    Log($"Event channel overflow! {_analyticsServer.Marker}", ServerMarker, Logger);
                }
            }
            catch (Exception ex)
            {
                Log(ex.ToString(), ServerMarker, Logger);
            }
        }

        public event EventHandler<Exception> OnException;

        private void OnBadEvent(object sender, Exception ex)
        {
            // Stream errors are forwarded as-is to OnException subscribers; with none attached
            // they are discarded.
            OnException?.Invoke(this, ex);
        }

        private async Task ApplyFiltersAsync()
        {
            Log("Start process filter", ServerMarker, Logger);

            // Holds the one operation that may be receiving at any time.
            FilterOperation currentFilter = null;
            while (true)
            {
                FilterOperation newFilter;
                // The current operation keeps receiving while the next distinct filter is awaited;
                // the finally then disposes it and waits for its loop, even if the wait threw, so
                // this loop never runs two receive loops at once.
                try
                {
                    newFilter = await GetNextFilterAsync(currentFilter).ConfigureAwait(false);
                }
                finally
                {
                    if (currentFilter != null)
                    {
                        await currentFilter.DisposeAsync().ConfigureAwait(false);
                    }
                }

                currentFilter = newFilter;

                // Null means the filter channel was completed and drained; a server disconnect
                // instead cancels the wait, and the resulting OperationCanceledException leaves
                // this method after the finally has disposed the current operation.
                if (currentFilter == null)
                {
                    break;
                }

                Log("New filter", ServerMarker, Logger);

                // Run starts nothing for a filter without channel filters; that filter still
                // becomes current and is compared against the next one.
                currentFilter.Run((filter, token) => ReceiveEventsAsync(
                    filter, Logger, token));
            }

            Log("End process filter", ServerMarker, Logger);
        }

        private async Task<FilterOperation> GetNextFilterAsync(FilterOperation currentFilter)
        {
            var reader = _streamFilterOperations.Reader;

            // Waits with the server-disconnect token; WaitToReadAsync returns false once the
            // channel is completed and empty.
            while (await reader.WaitToReadAsync(_serverDisconnected).ConfigureAwait(false))
            {
                while (reader.TryRead(out var value))
                {
                    // A value equal to the running filter is skipped and the wait continues, so
                    // resending the same channels does not restart the stream.
                    if (currentFilter == null || !currentFilter.IsMatch(value))
                    {
                        return new FilterOperation(value, ServerMarker, Logger);
                    }

                    Log("FilterEvents is the same", ServerMarker, Logger);
                }
            }

            Log("No more filters", ServerMarker, Logger);
            return null;
        }

        private static void Log(string message, Marker server, Microsoft.Extensions.Logging.ILogger logger)
        {
            if (logger != null)
            {
                // Every message is prefixed with the marker's host and port; a null logger
                // silences it.
                logger.LogInformation($"{server.Host}:{server.Port}: {message}");
            }
        }

        private void Stop()
        {
            // Disposing the registration keeps a later disconnect from calling Stop again after
            // Dispose.
            _disconnectedSub?.Dispose();
            Log("Closing event channels", ServerMarker, Logger);

            // TryComplete returns false if the channel was already completed, e.g. when Dispose
            // follows a disconnect, and the logged flags show this; completing the filter channel
            // lets ApplyFiltersAsync end once the channel is drained.
            var eventsCompleted = _eventsChannel.Writer.TryComplete();
            var filtersCompleted = _streamFilterOperations.Writer.TryComplete();

            Log($"{nameof(eventsCompleted)} = {eventsCompleted}", ServerMarker, Logger);
            Log($"{nameof(filtersCompleted)} = {filtersCompleted}", ServerMarker, Logger);
        }

        public void Dispose()
        {
            Log("Event subscription disposed", ServerMarker, Logger);
            Stop();
        }

        /// <summary>
        /// Owns one receive loop: Run starts it with a new Lifetime's token, and DisposeAsync
        /// disposes that Lifetime and waits for the loop to finish.
        /// </summary>
        private class FilterOperation
        {
            private readonly Microsoft.Extensions.Logging.ILogger _logger;
            private OrionIntegration.Helpers.Lifetime _currentCancellation;
            private readonly EventsStreamFilter _currentFilter;
            private Task _receiveEventsTask = Task.CompletedTask;

            public FilterOperation(EventsStreamFilter filter, Marker serverMarker, Microsoft.Extensions.Logging.ILogger logger)
            {
                ServerMarker = serverMarker;
                _currentFilter = filter ?? throw new ArgumentNullException(nameof(filter));
                _logger = logger;
            }

            private Marker ServerMarker { get; }

            public bool IsMatch(EventsStreamFilter newFilter)
            {
                // Filters are equal when their JSON forms match exactly, so the same channels in a
                // different order count as a change.
                var oldSerialized = JsonConvert.SerializeObject(_currentFilter);
                var newSerialized = JsonConvert.SerializeObject(newFilter);
                return oldSerialized == newSerialized;
            }

            public async Task DisposeAsync()
            {
                try
                {
                    _currentCancellation?.Dispose();
                    // Errors from the loop are logged, not rethrown; the fields are reset so a
                    // second DisposeAsync has nothing left to wait on.
                    await _receiveEventsTask.ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Log(e.ToString(), ServerMarker, _logger);
                }
                finally
                {
                    _receiveEventsTask = Task.CompletedTask;
                    _currentCancellation = null;
                }
            }

            public void Run(Func<EventsStreamFilter, CancellationToken, Task> taskGenerator)
            {
                if (_currentFilter.ChannelFilters.Count > 0)
                {
                    _currentCancellation = new OrionIntegration.Helpers.Lifetime();
                    _receiveEventsTask = taskGenerator(_currentFilter, _currentCancellation.Token);
                }
            }
        }
    }
    /// <summary>
    /// Extension helpers for EventsStreamFilter, used when accepting and logging filters.
    /// </summary>
    public static class EventStreamFilterEx
    {
        /// <summary>
        /// A filter counts as non-empty if it has any channel filter or has the parking, code-alarm
        /// or test-event flag set.
        /// </summary>
        public static bool IsEmpty(this EventsStreamFilter filter)
        {
            if (filter.ChannelFilters.Count > 0)
            {
                return false;
            }

            if (filter.ServiceEventsFilter.Parking)
            {
                return false;
            }

            if (filter.AlarmEvents.CodeAlarmEvents)
            {
                return false;
            }

            if (filter.EventPropertiesFilter.IncludeTest)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds multi-line log text listing each channel ID with its event types, indented by
        /// four and twelve spaces.
        /// </summary>
        public static string AsString(this EventsStreamFilter filter)
        {
            var buffer = new System.Text.StringBuilder();
            buffer.AppendLine("Filter:");

            foreach (var channelFilter in filter.ChannelFilters)
            {
                buffer.AppendLine($"    Channel: {channelFilter.ChannelID}");

                buffer.AppendLine("        Events:");
                foreach (var item in channelFilter.Events)
                {
                    buffer.AppendLine($"            {item.EventType}");
                }
            }

            return buffer.ToString();
        }
    }
}
