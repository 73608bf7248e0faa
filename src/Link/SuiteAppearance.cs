using System;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace EyeSuite.Core.Link;

/// <summary>
/// The suite-wide appearance shared with linked tools: the language and the light/dark theme. The
/// suite pins it in a small JSON file; tools read it and watch it for changes. With no usable file,
/// nothing is applied and tools keep their own appearance.
/// </summary>
public sealed record SuiteAppearance(string Language, string Theme, long Stamp)
{
    /// <summary>Where the channel file sits — the same DataFolder the rest of the suite↔tool
    /// channel uses.</summary>
    public static string FilePath => Path.Combine(EyeSuite.Core.Catalog.ToolStatusStore.DataFolder, "appearance.json");

    /// <summary>The appearance the suite has pinned, or null if there's no usable file (absent, garbage,
    /// or missing either value — tools keep their own appearance in every such case).</summary>
    public static SuiteAppearance? Read()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var v = JsonSerializer.Deserialize<SuiteAppearance>(File.ReadAllText(FilePath));
            // Both values must be non-empty; a file missing either counts as no pin at all.
            return v is { Language.Length: > 0, Theme.Length: > 0 } ? v : null;
        }
        catch { return null; }
    }

    /// <summary>The pinned appearance only if it is newer (stamp) than the last one applied — null
    /// otherwise (nothing pinned, unreadable, or already applied).</summary>
    public static SuiteAppearance? NewerThan(long stamp)
    {
        var v = Read();
        // Strictly greater, so re-reading the pin already applied returns null.
        return v is not null && v.Stamp > stamp ? v : null;
    }

    /// <summary>
    /// Pin the appearance for the other tools to pick up. Best-effort: on any IO failure this returns
    /// null and tools simply keep their own appearance. Stamps strictly increase (so every tool notices
    /// the new pin even if the clock went back) and the write is atomic via a temp file, so a tool
    /// reading mid-write never sees a torn value. Unknown theme names are coerced to "System".
    /// </summary>
    public static SuiteAppearance? Write(string language, string theme)
    {
        try
        {
            // Example: if the stored stamp is 500 and the clock reads 400 after going back, the
            // new stamp is 501, still above every earlier one.
            var stamp = Math.Max(DateTime.UtcNow.Ticks, (Read()?.Stamp ?? 0) + 1);
            var value = new SuiteAppearance(language, theme is "Light" or "Dark" ? theme : "System", stamp);
            Directory.CreateDirectory(EyeSuite.Core.Catalog.ToolStatusStore.DataFolder);
            var tmp = FilePath + ".tmp";
            // The JSON goes to a side file first; readers only ever see the complete file that the
            // move puts in place.
            File.WriteAllText(tmp, JsonSerializer.Serialize(value));
            File.Move(tmp, FilePath, overwrite: true);
            return value;
        }
        catch { return null; }
    }

    /// <summary>
    /// Watch the channel file so a new pin reaches the caller. Every Write() renames a temp file over
    /// appearance.json, so the notification is directory based: <c>Created</c> + <c>Renamed</c> +
    /// <c>Changed</c>, trailing-edge debounced (150 ms). Hold the result for the run's lifetime.
    /// </summary>
    public static IDisposable Watch(Action changed)
    {
        Directory.CreateDirectory(EyeSuite.Core.Catalog.ToolStatusStore.DataFolder);
        // Filtered to appearance.json alone, so the .tmp side file's own writes raise nothing
        // until it is renamed.
        var w = new FileSystemWatcher(EyeSuite.Core.Catalog.ToolStatusStore.DataFolder, Path.GetFileName(FilePath))
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
        };
        Timer? debounce = null;
        void Notify(object sender, FileSystemEventArgs e)
        {
            // Each event starts a fresh one-shot timer and disposes the previous one, so a burst
            // triggers one callback 150 ms after its last event.
            var t = new Timer(_ =>
            {
                // Exceptions inside a threadpool Timer callback tear down the process — swallow.
                try { changed(); } catch { /* best-effort */ }
            }, null, 150, Timeout.Infinite);
            // Exchange keeps the swap atomic while watcher events arrive on several threads.
            Interlocked.Exchange(ref debounce, t)?.Dispose();
        }
        w.Changed += Notify;
        w.Created += Notify;
        w.Renamed += (s, e) => Notify(s, e); // the atomic write's whole job is the rename
        w.EnableRaisingEvents = true;
        // Disposal also stops a pending debounce, though a callback already running can still
        // finish.
        return new Watcher(w, () => debounce?.Dispose());
    }

    private sealed class Watcher : IDisposable
    {
        readonly FileSystemWatcher _w;
        readonly Action _cleanup;
        public Watcher(FileSystemWatcher w, Action cleanup) { _w = w; _cleanup = cleanup; }
        public void Dispose() { _w.Dispose(); _cleanup(); }
    }
}
