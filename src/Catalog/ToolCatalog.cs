/*
 * Describes the suite's components and stores a small JSON status file per component. ToolInfo
 * turns a component's program name, download base and trial key into its download, version, trial
 * and purchase addresses. ToolCatalog holds the fixed list and looks entries up by id.
 * ToolStatusStore writes and reads one status file per id under DataFolder. FindExe ties both
 * together: it prefers the executable path recorded in the status file and falls back to the
 * install folder given by InstallLocation.
 */
namespace EyeSuite.Core.Catalog;

/// <summary>
/// Eine Suite-Komponente als Anzeige-/Startziel.
/// Unterscheidet <see cref="ProgramName"/> (Exe-Name, Lizenz/Trial-Schlüssel) vom
/// Anzeigenamen <see cref="DisplayName"/> — bei KnxScanner PRO weichen beide
/// voneinander ab.
/// </summary>
public sealed record ToolInfo(
    string Id,
    string ProgramName,
    string DisplayName,
    string ProtocolName,
    string ShortName,
    string Tagline,
    string DownloadBase,
    string AccentColor,
    bool IsFree = false,
    string? TrialProduct = null,
    string? ProductPage = null)
{
    /// <summary>
    /// PortalBase is the prefix for TrialUrl, and SalesEmail is the recipient of the mailto
    /// fallback in BuyUrl when ProductPage is null.
    /// </summary>
    public const string PortalBase = "https://modbus.vendor.example";
    public const string SalesEmail = "info@vendor.example";

    /// <summary>
    /// Produktseite mit Preisen und Bestellung. Fehlt der Eintrag, ersatzweise Mail.
    /// </summary>
    public string BuyUrl => ProductPage
        ?? $"mailto:{SalesEmail}?subject={Uri.EscapeDataString("Lizenz " + DisplayName)}";

    /// <summary>Trialbestellung online. Der Schlüssel ist das Trialprodukt,
    /// sonst das Exe-Programm.</summary>
    public string TrialUrl =>
        $"{PortalBase}/trial.php?product={Uri.EscapeDataString(TrialProduct ?? ProgramName)}";

    /// <summary>
    /// Both DownloadUrl and VersionUrl use ProgramName, not Id. For ProgramName "ModEye26" they
    /// give "{DownloadBase}/ModEye26.exe" and "{DownloadBase}/ModEye26_version.txt".
    /// </summary>
    public string DownloadUrl => $"{DownloadBase}/{ProgramName}.exe";
    /// <summary>Versionsdatei auf dem Server.</summary>
    public string VersionUrl => $"{DownloadBase}/{ProgramName}_version.txt";
    public string ExeName => ProgramName + ".exe";
}

/// <summary>
/// Katalog der Komponenten.
/// </summary>
public static class ToolCatalog
{
    /// <summary>
    /// Downloadadresse der Programme und Versionsdateien.
    /// </summary>
    public const string DownloadBase = "https://vendor.example/download";

    /// <summary>
    /// Kennungen des kostenlosen KNX-IP-Scanners und seiner PRO-Variante.
    /// </summary>
    public const string KnxScannerId = "knxscanner";
    /// <summary>
    /// These constants equal the Id values of the last two entries in All, so Find(KnxScannerId)
    /// resolves to the free scanner.
    /// </summary>
    public const string KnxScannerProId = "knxscannerpro";

    /// <summary>Die kostenpflichtigen Produkte (für Aktivierungsübersichten).</summary>
    public static IEnumerable<ToolInfo> Paid => All.Where(t => !t.IsFree);

    /// <summary>Suche nach ID (Groß-/Kleinschreibung egal).</summary>
    public static ToolInfo? Find(string? id) =>
        All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Every Id in this list is distinct, so Find returns at most one meaningful match. Paid
    /// re-filters this list on each enumeration and excludes only the single entry with IsFree set.
    /// Only the last entry sets TrialProduct, so every other entry uses its ProgramName as the
    /// trial key.
    /// </summary>
    public static IReadOnlyList<ToolInfo> All { get; } = new[]
    {
        new ToolInfo("knx", "KNXEye26", "KNXEye 26", "KNX", "KNX",
            "Gruppen- und Busmonitor, Adressierung", DownloadBase, "#4EA1FF",
            ProductPage: "https://vendor.example/knxeye26/#preis"),
        new ToolInfo("modbus", "ModEye26", "ModEye 26", "Modbus", "MOD",
            "Master, Slave, Register-Scan, Proxy", DownloadBase, "#F5A524",
            ProductPage: "https://vendor.example/modeye26/#lizenz"),
        new ToolInfo("mqtt", "MQTTEye26", "MQTTEye 26", "MQTT", "MQTT",
            "Broker, Topics, Payload-Analyse", DownloadBase, "#3CCB7F",
            ProductPage: "https://vendor.example/mqtteye26/#lizenz"),
        // DALIEye 26 — noch ohne Produktseite.
        new ToolInfo("dali", "DALIEye26", "DALIEye 26", "DALI", "DALI",
            "Busmonitor, Adressierung, Szenen", DownloadBase, "#E6C34A"),
        new ToolInfo("bacnet", "BACnetEye26", "BACnetEye 26", "BACnet", "BAC",
            "Geräte-Scan, Objekte, COV", DownloadBase, "#A78BFA",
            ProductPage: "https://vendor.example/bacneteye26/#lizenz"),
        new ToolInfo("ocpp", "OCPPEye26", "OCPPEye 26", "OCPP", "OCPP",
            "Ladepunkte, Sessions, Simulator", DownloadBase, "#2DD4BF",
            ProductPage: "https://vendor.example/ocppeye26/#lizenz"),
        // Kostenlos: KnxScanner.
        new ToolInfo("knxscanner", "KnxScanner", "KNX IP-Scanner", "KNX IP", "IP",
            "Router und Schnittstellen im Netz finden", DownloadBase, "#60A5FA", IsFree: true),
        new ToolInfo("knxscannerpro", "KnxScanner_PRO", "KNX IP-Scanner PRO", "KNX IP", "PRO",
            "Multicast-Monitor, IGMP-Querier, Abnahmetest", DownloadBase, "#93C5FD",
            TrialProduct: "KNX IP-Scanner PRO"),
    };
}

/// <summary>
/// Status einer Komponente als JSON im Datenordner:
/// <c>%AppData%\EyeSuite\tools\&lt;id&gt;.json</c>.
/// </summary>
public sealed record ToolStatus
{
    /// <summary>
    /// Id selects the status file name through FileFor, and it is init-only so a record cannot be
    /// redirected to another file after creation.
    /// </summary>
    public string Id { get; init; } = "";
    public string ProgramName { get; set; } = "";
    public string ExePath { get; set; } = "";
    public string Version { get; set; } = "";
    public EyeSuite.Core.Licensing.ModuleLicenseState LicenseState { get; set; }
    public DateTime? LicenseExpiry { get; set; }
    public DateTime LastStartUtc { get; set; }
}

public static class ToolStatusStore
{
    /// <summary>
    /// DataFolder is settable, and StatusFolder is recomputed from it on every access, so a new
    /// value applies to the next read or write.
    /// </summary>
    public static string DataFolder { get; set; } =
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EyeSuite");

    /// <summary>Zentraler Programmordner (vgl. <see cref="InstallLocation"/>).</summary>
    public static string InstallRoot
    {
        // InstallRoot has no storage of its own; reading or setting it reads or changes
        // InstallLocation.Root, which DefaultExePath also depends on.
        get => InstallLocation.Root;
        set => InstallLocation.Root = value;
    }

    private static string StatusFolder => System.IO.Path.Combine(DataFolder, "tools");
    /// <summary>
    /// The id is lower-cased with invariant culture, so "MQTT" and "mqtt" map to the same file,
    /// matching the case-insensitive Find.
    /// </summary>
    private static string FileFor(string id) =>
        System.IO.Path.Combine(StatusFolder, id.ToLowerInvariant() + ".json");

    /// <summary>
    /// The same options serve both reading and writing; WriteIndented only affects the written
    /// layout.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Exe-Pfad im Programmordner (vgl.
    /// <see cref="InstallLocation"/>).</summary>
    public static string? DefaultExePath(ToolInfo tool) => InstallLocation.ExeFor(tool);

    /// <summary>Schreibt den Status — atomar über eine Temp-Datei.</summary>
    public static bool TryWrite(ToolStatus status)
    {
        try
        {
            System.IO.Directory.CreateDirectory(StatusFolder);
            var path = FileFor(status.Id);
            // Adding the process id keeps two processes from writing the same temp file. The later
            // Move with overwrite then replaces the target, so readers see either the old file or
            // the new one.
            var temp = path + "." + Environment.ProcessId + ".tmp";
            // Any exception, such as an unwritable folder, is swallowed here and reported only as
            // a false result.
            System.IO.File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(status, Json));
            System.IO.File.Move(temp, path, overwrite: true);
            return true;
        }
        catch { return false; }
    }

    public static ToolStatus? TryRead(string id)
    {
        try
        {
            var path = FileFor(id);
            // A missing file yields null. Malformed JSON throws and is also turned into null by
            // the catch, as is a file containing the JSON literal null.
            return System.IO.File.Exists(path)
                ? System.Text.Json.JsonSerializer.Deserialize<ToolStatus>(System.IO.File.ReadAllText(path), Json)
                : null;
        }
        catch { return null; }
    }

    /// <summary>Findet die Exe — erst per JSON, dann im Programmordner.</summary>
    public static string? FindExe(ToolInfo tool)
    {
        // A recorded path is used only if it still exists on disk; a stale path falls through to
        // the install-folder lookup.
        var viaStatus = TryRead(tool.Id)?.ExePath;
        if (!string.IsNullOrEmpty(viaStatus) && System.IO.File.Exists(viaStatus))
            return viaStatus;
        // DefaultExePath may return null, which is checked before touching the file system.
        var def = DefaultExePath(tool);
        return def != null && System.IO.File.Exists(def) ? def : null;
    }
}
