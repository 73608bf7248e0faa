using EyeSuite.Core.Bus;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EyeSuite.Core.Link;

/// <summary>One linked tool, as the bundler sees it.</summary>
public sealed record ConnectedTool(string Id, int ProcessId, string Version, DateTime SinceUtc);

/// <summary>
/// The bundler end of the monitoring link. One named pipe, many tools; each connection's events are
/// republished on the bundler's bus. Every failure path leaves the bundler's standalone behaviour
/// untouched — the server is purely additive, so a broken pipe never takes the bundler down.
/// </summary>
public sealed class MonitorServer : IDisposable
{
    readonly ConcurrentDictionary<Guid, ConnectedTool> _tools = new();
    readonly CancellationTokenSource _cts = new();
    Task? _accept;

    public MonitorServer(IEventBus bus) => Bus = bus;

    public IEventBus Bus { get; }

    /// <summary>Tools linked right now — what the settings panel lists.</summary>
    public IReadOnlyCollection<ConnectedTool> Tools => _tools.Values.ToArray();

    /// <summary>Raised whenever <see cref="Tools"/> changes (connect or disconnect). If anything
    /// needs to touch UI state, the subscriber marshals (the bundler's control dispatches).</summary>
    public event Action? ToolsChanged;

    /// <summary>Raised if the pipe can't be created (ex. another process already owns the pipe
    /// name). The bundler keeps running standalone.</summary>
    public event Action<Exception>? Failed;

    public void Start()
    {
        // A second Start is a no-op; there is one accept loop per server.
        if (_accept is not null) return;
        _accept = Task.Run(() => AcceptLoopAsync(_cts.Token));
    }

    async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream server;
            try
            {
                // MaxAllowedServerInstances lets a fresh instance wait for the next tool while
                // earlier ones are still being served; CurrentUserOnly keeps other accounts off
                // the pipe.
                server = new NamedPipeServerStream(
                    WireFormat.PipeName, PipeDirection.In,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            }
            catch (Exception ex)
            {
                // Most common cause: another instance of the bundler already serves this name.
                // Report it, stay standalone and retry after a pause.
                Raise(Failed, ex);
                // Cancellation during the pause throws out of Delay, which ends the loop instead
                // of retrying.
                try { await Task.Delay(2000, ct).ConfigureAwait(false); } catch { break; }
                continue;
            }

            try { await server.WaitForConnectionAsync(ct).ConfigureAwait(false); }
            catch
            {
                await server.DisposeAsync().ConfigureAwait(false);
                // A failed wait that wasn't a cancellation just opens a new instance, so one bad
                // client can't stop accepting.
                if (ct.IsCancellationRequested) break;
                continue;
            }

            // A tool's whole conversation runs on its own task so the next tool can connect while
            // this one is still live; the captured server stream is disposed by ServeAsync.
            _ = Task.Run(() => ServeAsync(server, ct));
        }
    }

    async Task ServeAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        // Keyed by a fresh Guid, not the tool Id, so two connections claiming the same Id are
        // listed separately and each removes only its own entry.
        var key = Guid.NewGuid();
        await using (server)
        using (var reader = new System.IO.StreamReader(server, new System.Text.UTF8Encoding(false)))
        {
            try
            {
                // A closed stream before any line yields null, decoded as an empty hello and
                // dropped by the check below.
                var hello = WireFormat.DecodeHello(await reader.ReadLineAsync(ct).ConfigureAwait(false) ?? "");
                if (hello is null || hello.V != WireFormat.Version || string.IsNullOrEmpty(hello.Id))
                    return; // not our protocol — ignore the connection

                // A tool only shows up after a valid version-1 hello with a non-empty Id.
                _tools[key] = new ConnectedTool(hello.Id, hello.Pid, hello.ToolVersion, DateTime.UtcNow);
                RaiseChanged();

                string? line;
                while ((line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) is not null)
                {
                    var ev = WireFormat.DecodeEvent(line);
                    // Lines that don't decode are skipped one by one; the conversation goes on.
                    if (ev is not null) Bus.Publish(ev);
                }
            }
            catch
            {
                // A tool closing or crashing mid-line just ends its conversation.
            }
            finally
            {
                // TryRemove is true only if the hello registered this key, so rejected connections
                // raise no change.
                if (_tools.TryRemove(key, out _)) RaiseChanged();
            }
        }
    }

    void RaiseChanged()
    {
        try { ToolsChanged?.Invoke(); } catch { /* a throwing subscriber must not fault the serve task */ }
    }

    /// <summary>A throwing subscriber must not fault the accept task (and the bundler's link go
    /// dark) — swallow it.</summary>
    private static void Raise(Action<Exception>? h, Exception ex)
    {
        try { h?.Invoke(ex); } catch { /* best-effort */ }
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Waits at most two seconds for the accept loop; serve tasks see the same token and end on
        // their own.
        try { _accept?.Wait(TimeSpan.FromSeconds(2)); } catch { /* best-effort */ }
    }
}
