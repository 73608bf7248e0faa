using System;

namespace EyeSuite.Core.Bus;

/// <summary>
/// Shared bus for cross-module live telemetry. Implementations shall be async with a bounded queue,
/// drop-oldest when subscriber is slow. Producers are allowed to call <see cref="Publish"/> from any context (UI or background).
/// </summary>
public interface IEventBus
{
    /// <summary>
    /// Producers may call this from any thread. It returns without waiting for dispatch, so a slow
    /// subscriber never blocks the producer.
    /// </summary>
    void Publish(BusEvent e);
    /// <summary>
    /// Lets producers skip building events when nobody is listening. The answer can change right
    /// after it is read.
    /// </summary>
    bool HasSubscribers { get; }

    /// <summary>
    /// Subscribe; handler runs on the bus pump (never UI). Subscriber MUST post to UI itself if needed.
    ///
    /// Handler exceptions: the pump catches them, reports them via <see cref="HandlerFailed"/>,
    /// and continues to the next subscriber and next event. A failing subscriber SHALL NOT kill the pump.
    ///
    /// Handlers run synchronously in subscription order per event. Pump processes events in FIFO order
    /// across all producers. Filter evaluated BEFORE handler invocation.
    /// </summary>
    IDisposable Subscribe(Action<BusEvent> handler, Func<BusEvent, bool>? filter = null);

    /// <summary>Diagnostics: number of events silently dropped by the bounded-channel DropOldest policy since startup.</summary>
    long Dropped { get; }

    /// <summary>Raised when a subscriber's handler throws (pump catches, reports and continues).</summary>
    event Action<Exception>? HandlerFailed;
}
