using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace EyeSuite.Core.Catalog;

/// <summary>
/// Self-installation: a launch of a programme from a download or an archive offers,
/// once, to install itself and relaunches from there.
/// </summary>
public static class SelfInstall
{
    /// <summary>
    /// Passed to the relaunched elevated copy of the same exe; TryHandleArgs matches it
    /// case-insensitively anywhere in the argument list.
    /// </summary>
    public const string InstallArg = "--eyesuite-install";
    public const string PrepareArg = "--eyesuite-prepare";
    /// <summary>
    /// These are process exit codes read back by the unelevated parent, so ExitOk must stay 0 to
    /// match what OfferIfNeeded checks.
    /// </summary>
    public const int ExitOk = 0, ExitFailed = 1;

    /// <summary>One of our programmes, with what it needs to install itself.</summary>
    public sealed record Product(string Id, string DisplayName, string ExeName)
    {
        public static Product From(ToolInfo t) => new(t.Id, t.DisplayName, t.ExeName);
        /// <summary>
        /// Derived from the display name, not the Id, so two products sharing a display name would
        /// share a folder.
        /// </summary>
        public string TargetExe => Path.Combine(InstallLocation.FolderFor(DisplayName), ExeName);
    }

    /// <summary>
    /// Handles the self-install switches given to a running exe: the elevated one-off preparation
    /// and the install itself. Returns false for an ordinary launch.
    /// </summary>
    public static bool TryHandleArgs(string[] args, Product product, out int exitCode)
    {
        exitCode = ExitOk;
        // Preparation is checked before the install switch, so when both switches are present only
        // the preparation runs.
        if (args.Contains(PrepareArg, StringComparer.OrdinalIgnoreCase))
        {
            // Any exception becomes ExitFailed so the waiting unelevated parent sees failure
            // rather than a crash code.
            try { if (OperatingSystem.IsWindows()) InstallLocation.Prepare(); else exitCode = ExitFailed; }
            catch { exitCode = ExitFailed; }
            return true;
        }
        if (!args.Contains(InstallArg, StringComparer.OrdinalIgnoreCase)) return false;
        // elevated: install for all users
        exitCode = OperatingSystem.IsWindows() && InstallFrom(Environment.ProcessPath ?? "", product, true) ? ExitOk : ExitFailed;
        return true;
    }

    /// <summary>Copies the running programme to the fixed folder and adds the shortcuts.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static bool InstallFrom(string sourceExe, Product product, bool allUsers)
    {
        try
        {
            // Done inside the elevated process so the folder setup happens under the same rights
            // as the copy.
            if (!InstallLocation.IsPrepared(product.DisplayName)) InstallLocation.Prepare(product.DisplayName);
            var target = product.TargetExe;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Running from the target already means there is nothing to copy; only the shortcuts
            // are refreshed.
            if (!string.Equals(Path.GetFullPath(sourceExe), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            {
                // a program cannot overwrite itself while it runs, so: copy aside, then swap
                var staged = target + ".install";
                // Overwrite lets a staging file left by an earlier interrupted install be
                // replaced.
                File.Copy(sourceExe, staged, overwrite: true);
                if (File.Exists(target))
                {
                    var old = target + ".old";
                    // Deleting an earlier .old copy may fail while that file is still in use; the
                    // error is ignored and the following Move then throws into the outer catch,
                    // which returns false.
                    try { if (File.Exists(old)) File.Delete(old); } catch { }
                    File.Move(target, old);
                }
                // Renaming within one folder keeps the window where no target exe exists as short
                // as possible.
                File.Move(staged, target);
            }
            Shortcuts.CreateForProduct(product.DisplayName, target, allUsers, null);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Makes sure the fixed folder is prepared before the unelevated app runs off a download,
    /// asking for elevation once if it is not.
    /// </summary>
    public static bool EnsurePreparedElevated(string displayName)
    {
        // Already prepared means no elevation prompt is shown at all.
        if (InstallLocation.IsPrepared(displayName)) return true;
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return false;
            var psi = new ProcessStartInfo(exe, PrepareArg) { UseShellExecute = true, Verb = "runas" };
            // Blocks until the elevated child exits; a refused UAC prompt throws and is swallowed,
            // and the result is re-checked below either way.
            Process.Start(psi)?.WaitForExit();
        }
        catch { }
        // Success is judged from the folder state, not the child's exit code.
        return InstallLocation.IsPrepared(displayName);
    }

    /// <summary>
    /// The question of the self-install: asks, installs with elevation
    /// and relaunches from there. False if the app should carry on where it is.
    /// </summary>
    public static bool OfferIfNeeded(Product product, string uiLanguage, string? relaunchArgs = null)
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return false;
            var exe = Environment.ProcessPath ?? "";
            // A missing process path gives an empty string, which ShouldOffer rejects.
            if (!ShouldOffer(exe, product)) return false;
            var t = InstallTexts.For(uiLanguage);
            var question = string.Format(t.Question, product.DisplayName, InstallLocation.FolderFor(product.DisplayName));
            const uint MbOk = 0, MbYesNo = 4, MbIconWarning = 48, MbIconQuestion = 32, MbSetForeground = 65536;
            const int IdYes = 6;
            // Any answer other than Yes, including closing the box, counts as a refusal and is
            // remembered, so the question is not asked again.
            if (MessageBoxW(nint.Zero, question, t.Title, MbOk | MbIconQuestion | MbYesNo | MbSetForeground) != IdYes)
            {
                RememberDeclined(product.Id);
                return false;
            }
            var psi = new ProcessStartInfo(exe, InstallArg) { UseShellExecute = true, Verb = "runas" };
            var proc = Process.Start(psi);
            proc?.WaitForExit();
            // The target file is checked as well as the exit code, so a child that reports success
            // without producing the exe still counts as a failure.
            if (proc is null || proc.ExitCode != ExitOk || !File.Exists(product.TargetExe))
            {
                MessageBoxW(nint.Zero, t.Failed, t.Title, MbOk | MbIconWarning | MbSetForeground);
                return false;
            }
            // Returning true tells the caller to exit because the installed copy has been started.
            Process.Start(new ProcessStartInfo(product.TargetExe, relaunchArgs ?? "") { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }


    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    /// <summary>True if the app is running straight off a download or an archive (and may move itself).</summary>
    public static bool ShouldOffer(string exePath, Product product)
    {
        if (string.IsNullOrEmpty(exePath)) return false;
        if (!Path.GetFileName(exePath).Equals(product.ExeName, StringComparison.OrdinalIgnoreCase)) return false;
        // Normalising separators and adding a trailing backslash lets the folder tests below match
        // whole path segments, even for a build directly in bin\Debug.
        var dir = ((Path.GetDirectoryName(exePath) ?? "").Replace('/', '\\') + '\\');
        if (dir.Contains("\\bin\\Debug\\", StringComparison.OrdinalIgnoreCase)
            || dir.Contains("\\bin\\Release\\", StringComparison.OrdinalIgnoreCase)) return false;
        // A copy already in the install folder is never offered a reinstall.
        if (InstallLocation.IsInside(exePath)) return false;
        return !WasDeclined(product.Id);
    }

    /// <summary>
    /// Keyed by lower-cased Id, so the stored refusal does not depend on the letter case of the Id.
    /// </summary>
    private static string DeclinedFile(string id) => Path.Combine(ToolStatusStore.DataFolder, "install-declined", id.ToLowerInvariant());
    public static bool WasDeclined(string id) => File.Exists(DeclinedFile(id));
    private static void RememberDeclined(string id)
    {
        // Only the file's existence matters to WasDeclined; the timestamp inside is informational.
        // If writing fails, the refusal is not kept and the question will come again.
        try { var f = DeclinedFile(id); Directory.CreateDirectory(Path.GetDirectoryName(f)!); File.WriteAllText(f, DateTime.UtcNow.ToString("O")); }
        catch { }
    }
}
