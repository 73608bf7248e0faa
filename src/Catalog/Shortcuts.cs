using System;
using System.IO;
using System.Runtime.InteropServices;

namespace EyeSuite.Core.Catalog;

/// <summary>Desktop and Start-menu shortcuts of an installed programme. Windows only.</summary>
public static class Shortcuts
{
    /// <summary>
    /// Creates a shortcut named <paramref name="displayName"/> to <paramref name="targetExe"/> on the
    /// desktop and among the Start menu's programs, for all users or for the current user. Uses the
    /// Windows Script Host shell through COM late binding.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static void CreateForProduct(string displayName, string targetExe, bool allUsers, string? arguments)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell", throwOnError: true)!;
        dynamic shell = Activator.CreateInstance(shellType)!;
        try
        {
            foreach (var folder in new[]
            {
                Environment.GetFolderPath(allUsers ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(allUsers ? Environment.SpecialFolder.CommonPrograms : Environment.SpecialFolder.Programs),
            })
            {
                Directory.CreateDirectory(folder);
                dynamic link = shell.CreateShortcut(Path.Combine(folder, displayName + ".lnk"));
                link.TargetPath = targetExe;
                link.Arguments = arguments ?? "";
                link.WorkingDirectory = Path.GetDirectoryName(targetExe) ?? "";
                link.Save();
                Marshal.FinalReleaseComObject(link);
            }
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }
}
