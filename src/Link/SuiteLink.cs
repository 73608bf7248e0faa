using System.IO.Pipes;
using System.Text;
using EyeSuite.Core.Bus;
using EyeSuite.Core.Catalog;
using EyeSuite.Core.Licensing;
using EyeSuite.Core.Modules;

namespace EyeSuite.Core.Link;

/// <summary>
/// A standalone EyeSuite tool's side of the Suite Link: it starts its <b>own in-process</b>
/// <see cref="StandaloneHost"/> and, in parallel, registers with the <b>Suite Monitor</b>
/// (<c>EyeSuite26.Monitor</c>) when one is running — streaming a copy of its bus to the Monitor
/// and reporting <see cref="ToolStatus"/>.
///
/// Two lifetimes, deliberately independent:
/// • The tool always owns a working engine. If the Monitor is absent, the link simply isn't
///   connected; the tool keeps going and retries on an interval.
/// • The Monitor may come and go (restart, update) while the tool runs; the connection is
///   re-established automatically and the broadcast is a no-op when nothing is connected.
///
/// The pipe is opened current-user-only, so this only works when the tool runs as the same user
/// as the Monitor.
/// </summary>
public sealed class SuiteLink : IDisposable
{
    /// <summary>
    /// The one live link per process; Start replaces it and disposes the previous one.
    /// </summary>
    static SuiteLink? _current;

    readonly ILicenseGate _license;
    readonly string _version;
    readonly string _exePath;
    readonly Task _loop;
    volatile bool _connected;

    public static SuiteLink? Current => Volatile.Read(ref _current);

    public StandaloneHost Host { get; }
    public bool IsConnectedToSuite => _connected;

    /// <summary>Raised (off the UI thread) when the Monitor connects or disconnects, so the tool
    /// can show that it's registered without polling.</summary>
    public event Action<bool>? SuiteConnectionChanged;

    readonly CancellationTokenSource _cts = new();

    SuiteLink(IEyeModule module, ILicenseGate license, string version,
              string exePath, bool connect)
    {
        _license = license;
        _version = version;
        _exePath = exePath;
        // The engine starts before any connection attempt, so the tool works whether or not the
        // Monitor is present.
        Host = StandaloneHost.Start(module, license, null);   // our own engine + bridge — always local

        WriteStatus();
        // Licence changes rewrite the status; Dispose must detach this handler before the host
        // goes away.
        _license.StateChanged += WriteStatus;

        // With connect off, the loop is already complete, so Dispose never waits on it.
        _loop = connect ? Task.Run(() => ConnectLoopAsync(_cts.Token)) : Task.CompletedTask;
    }

    public static SuiteLink Start(IEyeModule module, ILicenseGate license, string version,
        string? exePath = null, bool connectToSuite = true)
    {
        ArgumentNullException.ThrowIfNull(module);
        ArgumentNullException.ThrowIfNull(license);
        var exe = exePath ?? Environment.ProcessPath ?? "";
        // A debug or misnamed run records no exe path; WriteStatus then keeps whatever path was
        // stored before.
        if (!IsReleaseExe(exe, ToolCatalog.Find(module.Id)?.ProgramName ?? module.Id)) exe = "";
        var link = new SuiteLink(module, license, version, exe, connectToSuite);
        // Swap first, then dispose the old link; its Dispose compare-exchange then leaves the new
        // one in place.
        Interlocked.Exchange(ref _current, link)?.Dispose();
        return link;
    }

    /// <summary>
    /// Whether <paramref name="exe"/> is an installed build of the tool: the file name must match
    /// the tool's program name and the directory must not be a <c>bin\Debug</c> or
    /// <c>bin\Release</c> build output. Otherwise the exe path is not recorded.</summary>
    internal static bool IsReleaseExe(string exe, string programName)
    {
        if (string.IsNullOrEmpty(exe)) return false;
        if (!Path.GetFileNameWithoutExtension(exe).Equals(programName, StringComparison.OrdinalIgnoreCase))
            return false;
        var dir = Path.GetDirectoryName(exe) ?? "";
        // A trailing separator lets "\bin\Debug\" match even when the directory ends at Debug,
        // e.g. C:\x\bin\Debug -> C:\x\bin\Debug\.
        var normalized = dir.Replace('/', '\\') + '\\';
        return normalized.IndexOf(@"\bin\Debug\", StringComparison.OrdinalIgnoreCase) < 0
            && normalized.IndexOf(@"\bin\Release\", StringComparison.OrdinalIgnoreCase) < 0;
    }

    void WriteStatus()
    {
        // Merge onto what's already there (absent -> new skeleton). A non-release run keeps the
        // previously recorded exe path.
        var id = Host.Module.Id;
        var existing = ToolStatusStore.TryRead(id);
        var st = existing ?? new ToolStatus { Id = id };
        st.ProgramName = ToolCatalog.Find(id)?.ProgramName ?? id;
        // Empty means "not recorded this run", so an earlier release path survives.
        st.ExePath = _exePath.Length > 0 ? _exePath : (existing?.ExePath ?? "");
        st.Version = _version;
        st.LicenseState = _license.State;
        st.LicenseExpiry = _license.Expiry;
        st.LastStartUtc = DateTime.UtcNow;
        ToolStatusStore.TryWrite(st);
    }

    /// <summary>Cheap presence probe — the named pipe exists only while the Monitor is running.</summary>
    static bool SuiteRunning() =>
        !OperatingSystem.IsWindows() || File.Exists(@"\\.\pipe\" + WireFormat.PipeName);

    async Task ConnectLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // On other platforms the probe always reports running, so a connection is tried
                // every round.
                if (SuiteRunning()) await RunConnectionAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch { /* monitor went away — retry */ }

            // Every round waits, including after a dropped connection, so a flapping Monitor is
            // retried at most once per interval.
            try { await Task.Delay(RetryInterval, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
        }
    }

    async Task RunConnectionAsync(CancellationToken ct)
    {
        using var pipe = new NamedPipeClientStream(".", WireFormat.PipeName, PipeDirection.Out,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        // The pipe is out-only: the tool never reads anything back from the Monitor.
        await pipe.ConnectAsync(1000, ct).ConfigureAwait(false);          // throw this round if it vanished — retry loop handles it

        var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        await writer.WriteLineAsync(WireFormat.Encode(new WireFormat.Hello(
            WireFormat.Version, Host.Module.Id, Environment.ProcessId, _version))).ConfigureAwait(false);

        // The bus delegate writes the line and, on failure, only completes the "broken" source; the
        // connection's lifetime lives in this task, which watches that source, the pipe and the ct.
        var broken = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        IDisposable sub = Host.Bus.Subscribe(e =>
        {
            // After the first write failure later events are dropped, not retried on a broken
            // writer.
            if (broken.Task.IsCompleted) return;
            try { writer.WriteLine(WireFormat.Encode(e)); }   // AutoFlush=true
            catch (Exception ex) { broken.TrySetException(ex); }
        });

        try
        {
            SetConnected(true);
            // Cancellation completes the same source, so one wait covers failure, shutdown and the
            // polling below.
            using var reg = ct.Register(() => broken.TrySetCanceled());
            while (!broken.Task.IsCompleted)
            {
                await Task.WhenAny(broken.Task, Task.Delay(1000)).ConfigureAwait(false);
                // The one-second poll catches a Monitor that closed the pipe while no events were
                // written.
                if (!pipe.IsConnected) break;
            }
        }
        finally
        {
            SetConnected(false);
            // Unsubscribe after disconnect is reported; the using-disposed writer and pipe close
            // after this block.
            sub.Dispose();
        }
    }

    void SetConnected(bool value)
    {
        // Raises the event only on a real change, so repeated disconnects from retries are silent.
        if (_connected == value) return;
        _connected = value;
        // A throwing handler must not end the connection loop.
        try { SuiteConnectionChanged?.Invoke(value); } catch { }
    }

    public void Dispose()
    {
        _license.StateChanged -= WriteStatus;
        _cts.Cancel();
        // Bounded wait: shutdown continues after two seconds even if a connection is still
        // closing.
        try { _loop.Wait(TimeSpan.FromSeconds(2)); } catch { }
        Host.Dispose();
        Interlocked.CompareExchange(ref _current, null, this);
    }

    /// <summary>
    /// Read on every retry round, so a change applies from the next wait.
    /// </summary>
    public static TimeSpan RetryInterval { get; set; } = TimeSpan.FromSeconds(3);
}
