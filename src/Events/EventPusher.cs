/*
 * Fans out server events and Orion events to in-process subscribers, which read them as async
 * streams. Each observe call adds a subscription to a copy-on-write array under one shared lock.
 * The removal callback given to each subscription drops it from that array. Process and
 * ProcessOrion log each event as JSON and hand it to every current subscriber while holding the
 * same lock, so adding, removing and delivering never interleave.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System.Threading.Channels;
using System.Threading;
using System.Threading.Tasks;

namespace OrionIntegration.Events
{
    public class EventPusher : IEventsPusher
    {
        /// <summary>
        /// This is the single lock guarding both subscription arrays and all delivery.
        /// </summary>
        private readonly object _syncRoot = new object();
        private ILogger<IEventsPusher> Logger { get; }
        /// <summary>
        /// The array is replaced whole rather than mutated, so a loop over an earlier array keeps a
        /// stable snapshot.
        /// </summary>
        private IEventSubscription<ServerEvent>[] _eventSubscriptions = Array.Empty<IEventSubscription<ServerEvent>>();
        private IEventSubscription<Orion.TEvent>[] _orionEventSubscriptions = Array.Empty<IEventSubscription<Orion.TEvent>>();

        /// <summary>
        /// These settings omit null properties and write single-line JSON for log entries.
        /// </summary>
        private readonly JsonSerializerSettings _jsonSerializerSettings =
            new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.None
            };

        public EventPusher(ILogger<IEventsPusher> logger)
        {
            Logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// The removal callback filters by reference identity, so only this exact subscription
        /// instance is taken out.
        /// </summary>
        private EventSubscription<ServerEvent> Observe()
        {
            var subscription = new EventSubscription<ServerEvent>(x =>
            {
                lock (_syncRoot)
                {
                    _eventSubscriptions = _eventSubscriptions.Where(s => !ReferenceEquals(s, x)).ToArray();
                }
            });
            lock (_syncRoot)
            {
                _eventSubscriptions = _eventSubscriptions.Append(subscription).ToArray();
            }

            return subscription;
        }

        public async IAsyncEnumerable<ServerEvent> Observe(TimeSpan timeout, CancellationToken cancellationToken)
        {
            var subscription = Observe();
            // A zero or negative timeout skips the timeout wrapper, and events are then limited
            // only by cancellation.
            if (timeout > TimeSpan.Zero)
                subscription = subscription.WithTimeout(timeout);
            // The using block disposes the subscription when the consumer finishes, stops
            // enumerating early or is cancelled.
            using (subscription)
            {
                await foreach (var @event in subscription.Events(cancellationToken).ConfigureAwait(false))
                {
                    yield return @event;
                }
            }
        }
        
        /// <summary>
        /// This mirrors Observe for Orion events but uses a separate array, so the two kinds of
        /// subscriber never receive each other's events.
        /// </summary>
        private EventSubscription<Orion.TEvent> ObserveOrion()
        {
            var subscription = new EventSubscription<Orion.TEvent>(x =>
            {
                lock (_syncRoot)
                {
                    _orionEventSubscriptions = _orionEventSubscriptions.Where(s => !ReferenceEquals(s, x)).ToArray();
                }
            });
            lock (_syncRoot)
            {
                _orionEventSubscriptions = _orionEventSubscriptions.Append(subscription).ToArray();
            }

            return subscription;
        }

        public async IAsyncEnumerable<Orion.TEvent> ObserveOrion(TimeSpan timeout, CancellationToken cancellationToken)
        {
            var subscription = ObserveOrion();
            if (timeout > TimeSpan.Zero)
                subscription = subscription.WithTimeout(timeout);
            using (subscription)
            {
                await foreach (var @event in subscription.Events(cancellationToken).ConfigureAwait(false))
                {
                    yield return @event;
                }
            }
        }

        public void Process(ServerEvent @event)
        {
            // Logging and delivering inside the lock serializes concurrent publishers, so every
            // subscriber sees events in the same order.
            lock (_syncRoot)
            {
                Logger.LogInformation($"{JsonConvert.SerializeObject(@event, _jsonSerializerSettings)}");
                Send(@event, _eventSubscriptions);
            }
        }
        
        public void ProcessOrion(Orion.TEvent @event)
        {
            lock (_syncRoot)
            {
                Logger.LogInformation($"{JsonConvert.SerializeObject(@event, _jsonSerializerSettings)}");
                Send(@event, _orionEventSubscriptions);
            }
        }

        /// <summary>
        /// A false return from OnEventReceived means the subscriber did not take the event; it is
        /// logged as a warning and delivery continues to the rest.
        /// </summary>
        private void Send<T>(T @event, IReadOnlyList<IEventSubscription<T>> subscriptions)
        {
            foreach (var s in subscriptions)
            {
                try
                {
                    if (!s.OnEventReceived(@event))
                    {
                        LogEventSkipped(@event);
                    }
                }
                catch (Exception exception)
                {
                    // Catching per subscriber keeps one failing handler from stopping delivery to
                    // the others.
                    Console.WriteLine(exception.Message);
                    Logger.LogError(exception, "Extraction failed!");
                }
            }
        }

        /// <summary>
        /// The whole event is serialized into the warning, so the entry grows with the event's
        /// size.
        /// </summary>
        private void LogEventSkipped<T>(T @event)
        {
            Logger.LogWarning("Event subscription dropped events! " + JsonConvert.SerializeObject(@event, _jsonSerializerSettings));
        }
    }
}
