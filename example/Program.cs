/*
 * Runs as one of two callers depending on the first argument. "monitor" starts a monitor server
 * that prints every bus event and the current tool list. A catalog tool id runs that tool: it
 * handles the self-install switches, follows the pinned appearance and starts a suite link. It
 * then turns each typed "ADDRESS VALUE" line into a write event on the module's bus. Any other
 * first argument prints usage and returns 1.
 */
using System.Globalization;
using EyeSuite.Core.Bus;
using EyeSuite.Core.Catalog;
using EyeSuite.Core.Embedding;
using EyeSuite.Core.Licensing;
using EyeSuite.Core.Link;
using EyeSuite.Core.Modules;

namespace EyeSuite.Core.Example;

/// <summary>
/// Plays the library's two callers: <c>monitor [language theme]</c> is the Suite Monitor, a tool id
/// of the catalog (e.g. <c>modbus</c>) is that tool. Both run until standard input ends or a line
/// <c>quit</c>.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        // The comparison is exact and case-sensitive, so any other spelling goes to the catalog
        // lookup instead.
        if (args.Length > 0 && args[0] == "monitor") return Monitor(args);
        // With no arguments FirstOrDefault gives null, and the lookup result decides between usage
        // and the tool path.
        var tool = ToolCatalog.Find(args.FirstOrDefault());
        if (tool is null)
        {
            Console.WriteLine("usage: monitor [language theme] | TOOL-ID [args]; tool ids: "
                              + string.Join(", ", ToolCatalog.All.Select(t => t.Id)));
            return 1;
        }
        // The full argument array, tool id included, is handed on, so install and embedding
        // switches are found wherever they stand.
        return Tool(tool, args);
    }

    static int Monitor(string[] args)
    {
        // With at least three arguments, the second and third are pinned as suite language and
        // theme before the server starts. Running tools then pick them up through their watch.
        if (args.Length >= 3)
        {
            var pin = SuiteAppearance.Write(args[1], args[2]);
            Console.WriteLine(pin is null ? "appearance not pinned" : $"pinned {pin.Language} {pin.Theme} ({pin.Stamp})");
        }
        using var bus = new EventBus();
        // The value's runtime type name is printed so a reader can see which of long, double, bool
        // or text arrived.
        bus.Subscribe(e => Console.WriteLine(
            $"{e.Protocol} {e.SourceModule} {e.Kind} {e.Address} = {e.Value} ({e.Value?.GetType().Name ?? "null"}) \"{e.ValueText}\""));
        // The server is disposed before the bus, because using declarations are disposed in
        // reverse order.
        using var server = new MonitorServer(bus);
        // Each change prints the whole current list, not only the tool that came or went.
        server.ToolsChanged += () => Console.WriteLine("tools: " + string.Join(", ",
            server.Tools.Select(t => $"{t.Id} pid {t.ProcessId} v{t.Version}")));
        server.Failed += ex => Console.WriteLine("monitor failed: " + ex.Message);
        // Handlers are attached before Start so that the first changes and failures are printed.
        server.Start();
        Console.WriteLine($"monitor listening on {WireFormat.PipeName}");
        // Blocks the main thread while the server works elsewhere. Lines other than "quit" are
        // ignored, and end of input (null) also stops the loop.
        while (Console.ReadLine() is { } line && line.Trim() != "quit") { }
        return 0;
    }

    static int Tool(ToolInfo tool, string[] args)
    {
        // The install steps come first because each can end the process before any link or bus
        // exists.
        var product = SelfInstall.Product.From(tool);
        if (SelfInstall.TryHandleArgs(args, product, out var exit)) return exit;
        // When the offer is taken, this run exits with ExitOk instead of going on as the tool.
        if (SelfInstall.OfferIfNeeded(product, CultureInfo.CurrentUICulture.Name)) return SelfInstall.ExitOk;
        if (EmbedArgs.TryGetHost(args, out var host)) Console.WriteLine($"embedded in host {host}");

        // Holds the stamp of the last applied pin. Starting at 0 lets the first call take whatever
        // pin NewerThan reports.
        long applied = 0;
        // Apply runs here once and later from the watch callback, which may be another thread,
        // hence the Interlocked reads and writes.
        void Apply()
        {
            var pin = SuiteAppearance.NewerThan(Interlocked.Read(ref applied));
            if (pin is null) return;
            Interlocked.Exchange(ref applied, pin.Stamp);
            Console.WriteLine($"appearance: {pin.Language} {pin.Theme}");
        }
        // Called before the watch exists so that a pin written before startup is applied too.
        Apply();
        using var watch = SuiteAppearance.Watch(Apply);

        var module = new ExampleModule(tool);
        // Starting the link hands the module its context, which is where the module gets the bus
        // used below.
        using var link = SuiteLink.Start(module, new ExampleLicense(), "1.0.0");
        link.SuiteConnectionChanged += connected => Console.WriteLine(connected ? "connected" : "disconnected");
        Console.WriteLine($"{tool.DisplayName} running; type ADDRESS VALUE lines");

        while (Console.ReadLine() is { } line && line.Trim() != "quit")
        {
            // Splits on whitespace into at most two parts, so the value may hold spaces: "40001
            // hello world" gives address "40001" and value "hello world".
            var parts = line.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                Console.WriteLine("usage: ADDRESS VALUE");
                continue;
            }
            // The tool id serves as both protocol and source module. If the module is detached the
            // bus is null and the line is dropped without a message.
            module.Bus?.Publish(new BusEvent(DateTime.UtcNow, tool.Id, tool.Id, BusEventKind.Write,
                parts[0], parts[0], "", Parse(parts[1]), parts[1]));
        }
        return 0;
    }

    /// <summary>The value as long, else double, else bool, else text (invariant culture).</summary>
    static object Parse(string text) =>
        long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l
        : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d
        : bool.TryParse(text, out var b) ? b
        : text;

    /// <summary>The tool's module: names from the catalog; keeps the bus it is attached with.</summary>
    sealed class ExampleModule(ToolInfo tool) : IEyeModule
    {
        public string Id => tool.Id;
        public string DisplayName => tool.DisplayName;
        public string ShortName => tool.ShortName;
        /// <summary>
        /// Set by Attach and cleared by Detach, so it is null before attachment and after
        /// detachment.
        /// </summary>
        public IEventBus? Bus { get; private set; }
        public void Attach(IModuleContext context) => Bus = context.Bus;
        public void Detach() => Bus = null;
    }

    /// <summary>The example has no licence: it reports ReadOnly and never unlocks.</summary>
    sealed class ExampleLicense : ILicenseGate
    {
        public ModuleLicenseState State => ModuleLicenseState.ReadOnly;
        public DateTime? Expiry => null;
        /// <summary>
        /// The state never changes, so the accessors store no handlers and the event is never
        /// raised.
        /// </summary>
        public event Action? StateChanged { add { } remove { } }
        /// <summary>
        /// Always reports that nothing was unlocked, whatever feature is asked for.
        /// </summary>
        public Task<bool> EnsureUnlockedAsync(string featureName) => Task.FromResult(false);
    }
}
