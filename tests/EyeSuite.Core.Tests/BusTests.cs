/*
 * Checks the event bus and the standalone host. On the bus it covers delivery order across
 * subscribers, survival past a throwing handler, filtered and disposed subscriptions, and a
 * bounded queue that drops its oldest entries. On the host it covers how a module is attached,
 * replaced and detached.
 */
using EyeSuite.Core.Bus;
using EyeSuite.Core.Modules;

namespace EyeSuite.Core.Tests;

public class BusTests
{
    [Fact]
    public void Events_reach_subscribers_in_order_past_a_failing_handler_and_not_after_dispose()
    {
        using var bus = new EventBus();
        var seen = new List<string>();
        var failures = new List<Exception>();
        // Every exception thrown by a handler is reported here instead of stopping delivery.
        bus.HandlerFailed += failures.Add;
        bus.Subscribe(e => seen.Add("all " + e.Address));
        // Throws for every event, so three publishes give three failures.
        bus.Subscribe(e => throw new InvalidOperationException(e.Address));
        // The predicate lets only addresses "1" and "3" through. The returned handle ends the
        // subscription.
        var filtered = bus.Subscribe(e => seen.Add("odd " + e.Address), e => e.Address is "1" or "3");

        bus.Publish(Test.Event(1L, "1"));
        bus.Publish(Test.Event(2L, "2"));
        // Flush waits until every queued event has been handed to the handlers.
        Assert.True(bus.Flush(TimeSpan.FromSeconds(5)));
        filtered.Dispose();
        bus.Publish(Test.Event(3L, "3"));
        Assert.True(bus.Flush(TimeSpan.FromSeconds(5)));

        // Per event, subscribers run in subscription order. "odd 3" is missing because the
        // filtered subscription was disposed before event 3.
        Assert.Equal(new[] { "all 1", "odd 1", "all 2", "all 3" }, seen);
        Assert.Equal(3, failures.Count);
        // Handler exceptions do not count as dropped events.
        Assert.Equal(0, bus.Dropped);
    }

    [Fact]
    public void A_full_queue_drops_the_oldest_and_counts_them()
    {
        using var bus = new EventBus(capacity: 2);
        using var entered = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        var seen = new List<string>();
        // The handler blocks on release, holding delivery inside event 0 while more events pile
        // up.
        bus.Subscribe(e => { lock (seen) seen.Add(e.Address); entered.Set(); release.Wait(); });

        bus.Publish(Test.Event(0L, "0"));
        // Once event 0 is being handled it is off the queue, so the two queue slots are free for
        // the next publishes.
        Assert.True(entered.Wait(TimeSpan.FromSeconds(5)));
        // Four events into two slots: "1" and "2" are pushed out by "3" and "4", giving two drops.
        foreach (var a in new[] { "1", "2", "3", "4" }) bus.Publish(Test.Event(0L, a));
        Assert.Equal(2, bus.Dropped);
        release.Set();

        Test.WaitUntil(() => { lock (seen) return seen.Count == 3; }, "the queued events");
        Assert.Equal(new[] { "0", "3", "4" }, seen);
    }

    [Fact]
    public void Standalone_host_attaches_replaces_and_disposes()
    {
        var license = new TestLicense();
        var first = new TestModule("knx");
        // Without a bus argument the host makes its own and becomes the current host.
        var host = StandaloneHost.Start(first, license);
        Assert.Same(host, StandaloneHost.Current);
        Assert.Same(host.Bus, first.Context!.Bus);
        Assert.Same(license, first.Context.License);
        Assert.False(first.Context.IsSuite);

        var second = new TestModule("modbus");
        var bus = new EventBus();
        // Starting a second host detaches the first module and takes the bus passed in.
        var next = StandaloneHost.Start(second, license, bus);
        Assert.Equal(1, first.Detached);
        Assert.Same(bus, second.Context!.Bus);
        Assert.Same(next, StandaloneHost.Current);

        // Disposing the host detaches its module and clears Current. It also disposes the bus
        // handed to Start, though the test created that bus.
        next.Dispose();
        Assert.Equal(1, second.Detached);
        Assert.Null(StandaloneHost.Current);
        // A disposed bus takes no more events, so a flush cannot complete.
        Assert.False(bus.Flush(TimeSpan.FromMilliseconds(100)));
    }
}
