/*
 * Buffers events for one subscriber in a bounded channel that many producers write to and a single
 * consumer reads as an async stream. WithTimeout starts a background loop that writes a default
 * value whenever a whole period passes with no events. Dispose runs the owner's callback and then
 * stops that loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using OrionIntegration.Types;

// ReSharper disable InconsistentlySynchronizedField

#pragma warning disable 420
#nullable enable
namespace OrionIntegration.Events;

public class EventSubscription<T> : IEventSubscription<T>, IDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private readonly CancellationToken _ct;

    private const int Capacity = 100;

    /// <summary>
    /// Capacity is 100 items. Writers use TryWrite, so when the buffer is full the event is dropped
    /// and OnEventReceived returns false instead of waiting.
    /// </summary>
    private readonly Channel<T> _channel = Channel.CreateBounded<T>(new BoundedChannelOptions(Capacity)
    {
        AllowSynchronousContinuations = false,
        SingleReader = true,
        SingleWriter = false,
        FullMode = BoundedChannelFullMode.Wait
    });

    private readonly System.Action<EventSubscription<T>> _onDispose;

    public EventSubscription(System.Action<EventSubscription<T>> onDispose)
    {
        _onDispose = onDispose ?? throw new ArgumentNullException(nameof(onDispose));
        _ct = _cts.Token;
    }

    public void Dispose()
    {
        // The owner's callback runs first; cancelling the token afterwards ends the timeout loop.
        _onDispose(this);
        _cts.Cancel();
        _cts.Dispose();
    }

    public bool OnEventReceived(T @event)
    {
        // The count rises even when the write fails, so dropped events still count as activity for
        // the timeout check.
        Interlocked.Increment(ref _eventCount);
        return _channel.Writer.TryWrite(@event);
    }

    public async IAsyncEnumerable<T> Events(CancellationToken cancellationToken)
    {
        // Iteration stops when the channel reports no more data or the token is cancelled, in
        // which case WaitToReadAsync throws.
        while (await _channel.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (!_channel.Reader.TryRead(out var value)) continue;
            yield return value;
        }

        yield break;
    }

    public EventSubscription<T> WithTimeout(TimeSpan timeout)
    {
        async Task PeriodicCheck()
        {
            while (true)
            {
                await Task.Delay(timeout, _ct).ConfigureAwait(false);
                // The count is read and reset to zero in one step. If nothing arrived during the
                // period, default(T) is queued; it is written directly and is not counted as an
                // event.
                if (Interlocked.Exchange(ref _eventCount, 0) < 1)
                {
                    _channel.Writer.TryWrite(default!);
                }
            }
        }
        // The loop runs until the token is cancelled by Dispose, which makes Task.Delay throw and
        // ends the task.
        Task.Run(PeriodicCheck, _ct).ConfigureAwait(false);
        return this;
    }

    private int _eventCount;
}
#nullable disable
