/*
 * Checks the named-pipe link between tools and the monitor. It covers wire encoding and decoding
 * of hellos and events, how the monitor server accepts tools, republishes their events and drops
 * closed ones, and the tool side that writes its status file and connects once a monitor appears.
 * It also covers keeping the installed exe path on record over build outputs, and the appearance
 * pin with its watch. Several tests change static state such as the data folder, the retry
 * interval and the current link.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using EyeSuite.Core.Bus;
using EyeSuite.Core.Catalog;
using EyeSuite.Core.Licensing;
using EyeSuite.Core.Link;

namespace EyeSuite.Core.Tests;

public class LinkTests
{
    [Fact]
    public void Wire_format_round_trips_hello_and_events_with_their_value_types()
    {
        var hello = new WireFormat.Hello(WireFormat.Version, "knx", 42, "1.0");
        Assert.Equal(hello, WireFormat.DecodeHello(WireFormat.Encode(hello)));

        var e = Test.Event(7L);
        var line = WireFormat.Encode(e);
        // Each message is a single line because the pipe carries newline-delimited text.
        Assert.DoesNotContain('\n', line);
        Assert.Equal(e, WireFormat.DecodeEvent(line));

        object? RoundTrip(object? v) => WireFormat.DecodeEvent(WireFormat.Encode(Test.Event(v)))!.Value;
        // An int arrives as long, and a float as double (1.5f is exact, so it reads back as 1.5).
        Assert.Equal(7L, Assert.IsType<long>(RoundTrip(7)));
        Assert.Equal(5L, Assert.IsType<long>(RoundTrip(5L)));
        Assert.Equal(2.0, Assert.IsType<double>(RoundTrip(2.0)));
        Assert.Equal(1.5, Assert.IsType<double>(RoundTrip(1.5f)));
        Assert.Equal(true, RoundTrip(true));
        Assert.Equal("on", RoundTrip("on"));
        Assert.Null(RoundTrip(null));
    }

    [Fact]
    public void Malformed_wire_text_decodes_to_null()
    {
        Assert.Null(WireFormat.DecodeHello(""));
        Assert.Null(WireFormat.DecodeHello("{not json"));
        Assert.Null(WireFormat.DecodeEvent("garbage"));
        // "null" is valid JSON, yet it still decodes to no event.
        Assert.Null(WireFormat.DecodeEvent("null"));
    }

    [Fact]
    public void Monitor_lists_valid_tools_republishes_their_events_and_skips_bad_input()
    {
        using var bus = new EventBus();
        var received = new ConcurrentQueue<BusEvent>();
        bus.Subscribe(received.Enqueue);
        using var server = new MonitorServer(bus);
        server.Start();

        using var stranger = Connect();
        // A hello with V 2 instead of 1 is not listed, so only two tools are counted below.
        stranger.WriteLine("{\"V\":2,\"Id\":\"x\",\"Pid\":1,\"ToolVersion\":\"1\"}");
        using var knx = Connect();
        knx.WriteLine(WireFormat.Encode(new WireFormat.Hello(1, "knx", 11, "1.0")));
        using (var modbus = Connect())
        {
            modbus.WriteLine(WireFormat.Encode(new WireFormat.Hello(1, "modbus", 12, "2.0")));
            Test.WaitUntil(() => server.Tools.Count == 2, "both tools listed");
            // A bad line is skipped without closing the connection; the event after it still
            // arrives.
            modbus.WriteLine("not an event");
            modbus.WriteLine(WireFormat.Encode(Test.Event(3L)));
            Test.WaitUntil(() => received.Count == 1, "the event");
        }
        Assert.Equal(Test.Event(3L), received.Single());
        // Leaving the using block closed the modbus pipe, so that tool is removed from the list.
        Test.WaitUntil(() => server.Tools.Count == 1, "the closed tool to leave");
        Assert.Equal(("knx", 11, "1.0"), server.Tools.Select(t => (t.Id, t.ProcessId, t.Version)).Single());
    }

    static StreamWriter Connect()
    {
        // Tools only write, so the client opens the pipe outbound only.
        var pipe = new NamedPipeClientStream(".", WireFormat.PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
        pipe.Connect(5000);
        // AutoFlush sends each line at once, and "\n" matches the newline-delimited framing.
        return new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" };
    }

    [Fact]
    public void Tool_writes_its_status_and_streams_its_bus_once_the_monitor_appears()
    {
        using var temp = new TempFolders();
        // A short retry interval lets the link find the monitor, started later, within the wait.
        SuiteLink.RetryInterval = TimeSpan.FromMilliseconds(100);
        var license = new TestLicense { Expiry = new DateTime(2027, 1, 1, 0, 0, 0, DateTimeKind.Utc) };
        var exe = Path.Combine(temp.Path, "ModEye26.exe");
        var changes = new ConcurrentQueue<bool>();

        // The tool starts first; the Monitor comes later and the link finds it on a retry.
        var link = SuiteLink.Start(new TestModule("modbus"), license, "2.1.0", exe);
        link.SuiteConnectionChanged += changes.Enqueue;
        // The status file is readable straight after Start returns, before any monitor exists.
        var status = ToolStatusStore.TryRead("modbus")!;
        // The program name is the exe file name without its extension.
        Assert.Equal(("ModEye26", exe, "2.1.0"), (status.ProgramName, status.ExePath, status.Version));
        Assert.Equal(ModuleLicenseState.NotLicensed, status.LicenseState);
        Assert.Equal(license.Expiry, status.LicenseExpiry);
        Assert.True(status.LastStartUtc > DateTime.UtcNow.AddMinutes(-1));

        // Setting the state raises StateChanged, and the link rewrites the status file with the
        // new state.
        license.State = ModuleLicenseState.Trial;
        Assert.Equal(ModuleLicenseState.Trial, ToolStatusStore.TryRead("modbus")!.LicenseState);

        using var bus = new EventBus();
        var received = new ConcurrentQueue<BusEvent>();
        bus.Subscribe(received.Enqueue);
        using var server = new MonitorServer(bus);
        server.Start();
        // Both sides must agree: the link reports connected and the server lists the tool.
        Test.WaitUntil(() => link.IsConnectedToSuite && server.Tools.Count == 1, "the link to connect");
        // The process id recorded is this test process.
        Assert.Equal(("modbus", Environment.ProcessId, "2.1.0"), server.Tools.Select(t => (t.Id, t.ProcessId, t.Version)).Single());

        // Events published on the link's host bus are forwarded to the monitor's bus.
        link.Host.Bus.Publish(Test.Event(42L));
        Test.WaitUntil(() => received.Count == 1, "the event at the Monitor");
        Assert.Equal(Test.Event(42L), received.Single());

        link.Dispose();
        Assert.Null(SuiteLink.Current);
        Test.WaitUntil(() => server.Tools.Count == 0, "the tool to leave");
        // The connection events arrive exactly once each: connected, then disconnected after
        // Dispose.
        Assert.Equal(new[] { true, false }, changes);
    }

    [Fact]
    public void A_build_output_keeps_the_installed_exe_path_on_record()
    {
        using var temp = new TempFolders();
        var installed = Path.Combine(temp.Path, "KNXEye26.exe");
        // With connectToSuite false only the status file is written; no pipe is opened.
        SuiteLink.Start(new TestModule("knx"), new TestLicense(), "1", installed, connectToSuite: false).Dispose();
        var debug = Path.Combine(temp.Path, "bin", "Debug", "KNXEye26.exe");
        // An exe under a bin\Debug folder does not replace the recorded installed path.
        SuiteLink.Start(new TestModule("knx"), new TestLicense(), "2", debug, connectToSuite: false).Dispose();
        Assert.Equal(installed, ToolStatusStore.TryRead("knx")!.ExePath);
        // An exe with a different name does not replace it either.
        SuiteLink.Start(new TestModule("knx"), new TestLicense(), "3", Path.Combine(temp.Path, "Other.exe"), connectToSuite: false).Dispose();
        Assert.Equal(installed, ToolStatusStore.TryRead("knx")!.ExePath);
    }

    [Fact]
    public void Appearance_pin_is_read_when_newer_and_watched_once_a_burst()
    {
        using var temp = new TempFolders();
        Assert.Null(SuiteAppearance.Read());
        var calls = 0;
        // Counts each watch callback.
        using var watch = SuiteAppearance.Watch(() => Interlocked.Increment(ref calls));

        var first = SuiteAppearance.Write("de", "Dark")!;
        var second = SuiteAppearance.Write("en", "Purple")!;
        // The unknown theme "Purple" is stored as "System".
        Assert.Equal(("en", "System"), (second.Language, second.Theme));
        Assert.True(second.Stamp > first.Stamp);
        Assert.Equal(second, SuiteAppearance.Read());
        Assert.Equal(second, SuiteAppearance.NewerThan(first.Stamp));
        // NewerThan asks for a strictly larger stamp, so an equal stamp gives null.
        Assert.Null(SuiteAppearance.NewerThan(second.Stamp));
        Test.WaitUntil(() => calls > 0, "the watch callback");
        // Two writes in quick succession must yield a single callback, checked after half a second
        // of quiet.
        Thread.Sleep(500);
        Assert.Equal(1, calls);
    }

    [Fact]
    public void Garbage_or_incomplete_appearance_file_gives_null()
    {
        using var temp = new TempFolders();
        Directory.CreateDirectory(ToolStatusStore.DataFolder);
        // The pin file lies in the data folder, so the folder is created first.
        File.WriteAllText(SuiteAppearance.FilePath, "{garbage");
        Assert.Null(SuiteAppearance.Read());
        // Valid JSON without a theme still reads as null.
        File.WriteAllText(SuiteAppearance.FilePath, "{\"Language\":\"de\",\"Stamp\":5}");
        Assert.Null(SuiteAppearance.Read());
    }
}
