using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace EyeSuite.Core.Bus;

/// <summary>
/// Default in-process EventBus implementation. Pump runs on a background task (never UI).
/// Subscribers dispatch synchronously (in order) on the pump. Filter is evaluated before dispatch.
///
/// Thread-safety:
/// - Subscribe/Unsubscribe and the subscriber snapshot swap are guarded by an exclusive lock over the
///   immutable subscriber array (Copy-on-Write), so concurrent Subscribe/Dispose never lose updates.
/// - Publish/dispatch read the snapshot via Volatile.Read; handler invocation happens outside
///   any lock so slow subscribers never block publishers or other subscriptions.
/// </summary>
public sealed class EventBus : IEventBus, IDisposable
{
    public const int DefaultCapacity = 10000;

    // Sentinel used for Flush barrier; the pump skips it. Compared only via ReferenceEquals.
    private static readonly BusEvent FlushMarker = new(DateTime.MinValue, "", "", BusEventKind.Notification, "", "", "", null, "");

    private readonly Channel<BusEvent> _channel;
    private readonly Task _pump;
    private long _dropped;
    private readonly object _subLock = new();
    private readonly object _flushLock = new();
    private readonly List<TaskCompletionSource> _flushWaiters = new();
    private Subscription[] _subs = Array.Empty<Subscription>();

    public EventBus(int capacity = DefaultCapacity)
    {
        // DropOldest keeps the newest telemetry when the queue is full. The callback runs once per
        // evicted item and feeds Dropped. An evicted flush marker is no event: everything queued
        // before it is gone too, so it releases the flush waiters as the pump would. SingleReader
        // matches the single pump task, and SingleWriter is false because any thread may publish.
        _channel = Channel.CreateBounded<BusEvent>(
            new BoundedChannelOptions(capacity)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = false
            },
            e =>
            {
                if (!ReferenceEquals(e, FlushMarker))
                {
                    Interlocked.Increment(ref _dropped);
                    return;
                }
                lock (_flushLock)
                {
                    _flushWaiters.ForEach(w => w.TrySetResult());
                    _flushWaiters.Clear();
                }
            });
        // The pump starts at construction, so events published straight after subscribing are
        // dispatched without an explicit start call.
        _pump = Task.Run(PumpAsync);
    }

    public long Dropped => Interlocked.Read(ref _dropped);

    public bool HasSubscribers => Volatile.Read(ref _subs).Length != 0;

    public event Action<Exception>? HandlerFailed;

    public void Publish(BusEvent e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // With no subscribers, events are discarded here. They do not occupy capacity and do not
        // count as dropped.
        if (!HasSubscribers)
        {
            return;
        }
        // On a bounded channel in DropOldest mode this write only fails after the writer is
        // completed by Dispose. In that case the event is silently lost.
        _channel.Writer.TryWrite(e);
    }

    public IDisposable Subscribe(Action<BusEvent> handler, Func<BusEvent, bool>? filter = null)
    {
        ArgumentNullException.ThrowIfNull(handler);
        var sub = new Subscription(this, handler, filter);
        lock (_subLock)
        {
            // Copy-on-write: a new array is built and swapped in under the lock. The pump's
            // snapshot stays unchanged while it is being iterated.
            _subs = [.. _subs, sub];
        }
        return sub;
    }

    private void Unsubscribe(Subscription sub)
    {
        lock (_subLock)
        {
            // Removes only this exact subscription instance. The same handler delegate subscribed
            // twice stays registered once.
            _subs = _subs.Where(s => !ReferenceEquals(s, sub)).ToArray();
        }
    }

    /// <summary>Waits until all events published before this call have been dispatched (or dropped when the queue was full).</summary>
    public bool Flush(TimeSpan timeout)
    {
        // RunContinuationsAsynchronously keeps waiter continuations from running on the pump
        // thread inside _flushLock.
        var waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_flushLock)
        {
            _flushWaiters.Add(waiter);
        }
        // Because the marker is enqueued behind everything already written, FIFO order means its
        // arrival (or its eviction) proves that earlier events were dispatched or dropped.
        // Registering the waiter first ensures the pump cannot see the marker before the waiter exists.
        if (!_channel.Writer.TryWrite(FlushMarker))
        {
            return false;
        }
        return waiter.Task.Wait(timeout);
    }

    private async Task PumpAsync()
    {
        var reader = _channel.Reader;
        while (await reader.WaitToReadAsync().ConfigureAwait(false))
        {
            while (reader.TryRead(out var e))
            {
                // The marker releases every waiter registered so far, including those whose own
                // marker is still queued. Later markers then find an empty list.
                if (ReferenceEquals(e, FlushMarker))
                {
                    lock (_flushLock)
                    {
                        foreach (var waiter in _flushWaiters)
                        {
                            waiter.TrySetResult();
                        }
                        _flushWaiters.Clear();
                    }
                    continue;
                }

                // Takes one snapshot per event. A subscription added or removed during dispatch
                // takes effect from the next event.
                foreach (var sub in Volatile.Read(ref _subs))
                {
                    try
                    {
                        if (sub.Filter == null || sub.Filter(e))
                        {
                            sub.Handler(e);
                        }
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Runs on the pump thread. A slow HandlerFailed listener delays all
                            // later events.
                            HandlerFailed?.Invoke(ex);
                        }
                        catch
                        {
                            // A failing error handler must not kill the pump.
                        }
                    }
                }
            }
        }
    }

    public void Dispose()
    {
        // Completing the writer lets the pump drain queued events and exit its loop.
        _channel.Writer.TryComplete();
        try
        {
            // Waits at most two seconds. Any events still queued after that may never be
            // dispatched.
            _pump.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
            // Shutdown is best effort.
        }
    }

    private sealed class Subscription : IDisposable
    {
        private EventBus? _bus;
        private int _disposed;

        public Subscription(EventBus bus, Action<BusEvent> handler, Func<BusEvent, bool>? filter)
        {
            _bus = bus;
            Handler = handler;
            Filter = filter;
        }

        public Action<BusEvent> Handler { get; }
        public Func<BusEvent, bool>? Filter { get; }

        public void Dispose()
        {
            // Atomic dispose-once; repeated Dispose is a no-op.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                // Only the first Dispose reaches Unsubscribe. Later calls, including ones from
                // other threads, do nothing.
                _bus?.Unsubscribe(this);
            }
        }
    }
}
