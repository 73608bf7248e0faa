using EyeSuite.Core.Bus;
using EyeSuite.Core.Licensing;
using System;
using System.Threading;

namespace EyeSuite.Core.Modules;

/// <summary>
/// Thin standalone host: runs the module on the same contract the suite host does, under one license,
/// in its own process and with a local-only bus.
/// </summary>
public sealed class StandaloneHost : IDisposable
{
    /// <summary>
    /// Only written through Interlocked, so the shutdown hook on another thread reads a fully built
    /// host or null.
    /// </summary>
    static StandaloneHost? _current;
    /// <summary>One instance per process; the shared bus stays local-only (nothing to link to).</summary>
    public static StandaloneHost? Current => Volatile.Read(ref _current);

    public EventBus Bus { get; }
    public IEyeModule Module { get; }

    StandaloneHost(IEyeModule module, ILicenseGate license, EventBus bus)
    {
        Bus = bus;
        Module = module;
        // Same host contract as the suite's context, but never in suite mode.
        module.Attach(new Context(bus, license));
    }

    /// <summary>
    /// Boot the host. A previously started host in this process is replaced and disposed.
    /// </summary>
    public static StandaloneHost Start(IEyeModule module, ILicenseGate license,
                                       EventBus? bus = null)
    {
        ArgumentNullException.ThrowIfNull(module);
        ArgumentNullException.ThrowIfNull(license);
        // Without a caller-supplied bus the host makes its own with the default capacity,
        // and Dispose disposes it either way.
        var host = new StandaloneHost(module, license, bus ?? new EventBus(EventBus.DefaultCapacity));
        // Atomic publish so the app's shutdown hook (another thread) sees the instance.
        Interlocked.Exchange(ref _current, host)?.Dispose();
        return host;
    }

    private sealed record Context(IEventBus Bus, ILicenseGate License) : IModuleContext
    {
        public bool IsSuite => false;
    }

    public void Dispose()
    {
        try { Module.Detach(); } catch { /* module UI detach is best-effort */ }
        Bus.Dispose();
        // Clears the slot only if it still holds this host, so disposing a replaced host never
        // unpublishes its successor.
        Interlocked.CompareExchange(ref _current, null, this);
    }
}
