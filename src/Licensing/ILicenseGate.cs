namespace EyeSuite.Core.Licensing;

/// <summary>
/// One tool's licence, as the Suite Link needs it. Exists so that a standalone tool and the Monitor
/// describe licence state the same way (<c>ToolStatus.LicenseState</c>) without Core taking a
/// dependency on how either evaluates it.
///
/// Kept deliberately minimal — just what the Suite Link reports.
/// </summary>
public interface ILicenseGate
{
    /// <summary>
    /// Reported as is into ToolStatus.LicenseState; a change must raise StateChanged for the status
    /// file to follow.
    /// </summary>
    ModuleLicenseState State { get; }

    /// <summary>The tool's licence expiry (UTC), or null when there is none.</summary>
    DateTime? Expiry { get; }

    event Action? StateChanged;

    /// <summary>
    /// Separate from the reported state; the Suite Link itself never calls it.
    /// </summary>
    Task<bool> EnsureUnlockedAsync(string featureName);

    /// <summary>Whether the tool may run at all: any state other than NotLicensed.</summary>
    bool IsUnlocked => State is not ModuleLicenseState.NotLicensed;
}
