using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace EyeSuite.Core.Catalog;

/// <summary>
/// The central programme folder of the suite: every tool installs into its own folder below
/// <see cref="Root"/>, named after its display name.
/// </summary>
public static class InstallLocation
{
    /// <summary>The central programme folder, by default <c>&lt;Program Files&gt;\EyeSuite</c>.</summary>
    public static string Root { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "EyeSuite");

    public static string FolderFor(string displayName) => Path.Combine(Root, displayName);

    /// <summary>The tool's exe in its folder.</summary>
    public static string? ExeFor(ToolInfo tool) => Path.Combine(FolderFor(tool.DisplayName), tool.ExeName);

    /// <summary>True if <paramref name="path"/> lies below <see cref="Root"/> (letter case ignored).</summary>
    public static bool IsInside(string path)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Root)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True if the tool's folder exists or can be made and the current (unelevated) user can write
    /// into it, so that updates need no elevation.
    /// </summary>
    public static bool IsPrepared(string displayName)
    {
        try
        {
            var folder = Directory.CreateDirectory(FolderFor(displayName)).FullName;
            // A probe file proves the right to write; it is removed again straight away.
            var probe = Path.Combine(folder, ".write-test-" + Environment.ProcessId);
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Run elevated, once: creates <see cref="Root"/> (and the tool's folder when one is named) and
    /// grants the local Users group modify rights that everything inside inherits. Windows only.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static void Prepare(string? displayName = null)
    {
        var root = Directory.CreateDirectory(Root);
        var acl = root.GetAccessControl();
        acl.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            FileSystemRights.Modify,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            AccessControlType.Allow));
        root.SetAccessControl(acl);
        if (displayName is not null) Directory.CreateDirectory(FolderFor(displayName));
    }
}
