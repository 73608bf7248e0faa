/*
 * Checks the catalog and the pieces built on it. These are the catalog's contents and links,
 * status file storage and exe lookup, when self-install is offered, and the install switches off
 * Windows. It also covers install text language fallback, host handle parsing from embedding
 * arguments, and which licence states count as unlocked. The tests that touch the data folder or
 * install root redirect both to temporary folders first.
 */
using EyeSuite.Core.Catalog;
using EyeSuite.Core.Embedding;
using EyeSuite.Core.Licensing;

namespace EyeSuite.Core.Tests;

public class CatalogTests
{
    [Fact]
    public void Catalog_holds_eight_tools_seven_paid_with_their_urls()
    {
        Assert.Equal(8, ToolCatalog.All.Count);
        // Seven of eight paid means exactly one tool is free.
        Assert.Equal(7, ToolCatalog.Paid.Count());
        // Lookup ignores letter case: "KNX" finds the knx entry.
        var knx = ToolCatalog.Find("KNX")!;
        Assert.Equal("https://vendor.example/knxeye26/#preis", knx.BuyUrl);
        Assert.Equal("https://vendor.example/download/KNXEye26.exe", knx.DownloadUrl);
        Assert.Equal("https://vendor.example/download/KNXEye26_version.txt", knx.VersionUrl);
        Assert.Equal("KNXEye26.exe", knx.ExeName);
        // A buy link may be a mail link with a percent-encoded subject instead of a web page.
        Assert.Equal("mailto:info@vendor.example?subject=Lizenz%20DALIEye%2026", ToolCatalog.Find("dali")!.BuyUrl);
        // Trial links carry the product name percent-encoded, spaces as %20.
        Assert.EndsWith("trial.php?product=KNX%20IP-Scanner%20PRO", ToolCatalog.Find("knxscannerpro")!.TrialUrl);
        Assert.EndsWith("trial.php?product=ModEye26", ToolCatalog.Find("modbus")!.TrialUrl);
        Assert.Null(ToolCatalog.Find("nope"));
    }

    [Fact]
    public void Status_store_writes_atomically_and_finds_the_exe()
    {
        // The redirected data folder starts empty, so nothing is recorded and nothing is
        // installed.
        using var temp = new TempFolders();
        var tool = ToolCatalog.Find("mqtt")!;
        Assert.Null(ToolStatusStore.FindExe(tool));
        var status = new ToolStatus { Id = "MQTT", Version = "3.0", LicenseState = ModuleLicenseState.Licensed };
        // The id is written in upper case yet read back with "mqtt", so the lookup does not depend
        // on letter case.
        Assert.True(ToolStatusStore.TryWrite(status));
        Assert.Equal(status, ToolStatusStore.TryRead("mqtt"));
        // Exactly one file remains in the tools folder after the write, so no temporary file is
        // left behind.
        Assert.Single(Directory.GetFiles(Path.Combine(ToolStatusStore.DataFolder, "tools")));

        // The default location is install root, then display name, then exe name.
        var installed = ToolStatusStore.DefaultExePath(tool)!;
        Assert.Equal(Path.Combine(ToolStatusStore.InstallRoot, "MQTTEye 26", "MQTTEye26.exe"), installed);
        Directory.CreateDirectory(Path.GetDirectoryName(installed)!);
        File.WriteAllText(installed, "");
        Assert.Equal(installed, ToolStatusStore.FindExe(tool));

        var recorded = Path.Combine(temp.Path, "MQTTEye26.exe");
        // A recorded path that does not exist yet is passed over in favour of the installed
        // default.
        ToolStatusStore.TryWrite(status with { ExePath = recorded });
        Assert.Equal(installed, ToolStatusStore.FindExe(tool));
        File.WriteAllText(recorded, "");
        // Once the recorded file exists it wins over the default location.
        Assert.Equal(recorded, ToolStatusStore.FindExe(tool));

        // A damaged status file reads as null rather than throwing.
        File.WriteAllText(Path.Combine(ToolStatusStore.DataFolder, "tools", "mqtt.json"), "{broken");
        Assert.Null(ToolStatusStore.TryRead("mqtt"));
    }

    [Fact]
    public void Self_install_is_offered_only_to_a_download_of_the_right_exe()
    {
        using var temp = new TempFolders();
        var product = SelfInstall.Product.From(ToolCatalog.Find("modbus")!);
        var downloads = Path.Combine(temp.Path, "Downloads");
        // Offered only when the running exe carries this product's exe name and does not sit in a
        // build output folder or at the install target.
        Assert.True(SelfInstall.ShouldOffer(Path.Combine(downloads, "ModEye26.exe"), product));
        Assert.False(SelfInstall.ShouldOffer(Path.Combine(downloads, "KNXEye26.exe"), product));
        Assert.False(SelfInstall.ShouldOffer(Path.Combine(temp.Path, "bin", "Release", "ModEye26.exe"), product));
        Assert.False(SelfInstall.ShouldOffer(product.TargetExe, product));
        Assert.False(SelfInstall.ShouldOffer("", product));

        // Declining leaves a marker file named after the lower-case tool id.
        Directory.CreateDirectory(Path.Combine(ToolStatusStore.DataFolder, "install-declined"));
        File.WriteAllText(Path.Combine(ToolStatusStore.DataFolder, "install-declined", "modbus"), "");
        // WasDeclined ignores letter case, and a declined product is never offered again.
        Assert.True(SelfInstall.WasDeclined("MODBUS"));
        Assert.False(SelfInstall.ShouldOffer(Path.Combine(downloads, "ModEye26.exe"), product));
    }

    [Fact]
    public void Off_windows_the_install_switches_fail_and_nothing_is_asked()
    {
        // On Windows the test returns at once, so the assertions below are checked only elsewhere.
        if (OperatingSystem.IsWindows()) return;
        using var temp = new TempFolders();
        var product = SelfInstall.Product.From(ToolCatalog.Find("knx")!);
        Assert.True(SelfInstall.TryHandleArgs(["--EyeSuite-Prepare"], product, out var exit));
        Assert.Equal(SelfInstall.ExitFailed, exit);
        // The install switch is recognised in any position, not only first.
        Assert.True(SelfInstall.TryHandleArgs(["x", SelfInstall.InstallArg], product, out exit));
        Assert.Equal(SelfInstall.ExitFailed, exit);
        // An unknown switch is not handled, so the tool goes on starting.
        Assert.False(SelfInstall.TryHandleArgs(["--verbose"], product, out _));
        Assert.False(SelfInstall.OfferIfNeeded(product, "de"));
        // Off Windows no elevation is sought; the folder is made directly and reported as
        // prepared.
        Assert.True(SelfInstall.EnsurePreparedElevated(product.DisplayName));
        Assert.True(Directory.Exists(InstallLocation.FolderFor(product.DisplayName)));
    }

    [Fact]
    public void Install_texts_follow_the_base_language_else_english()
    {
        // "de-AT" falls back to its base language "de". Unknown or empty names fall back to
        // English.
        Assert.Equal("Installieren", InstallTexts.For("de-AT").Title);
        Assert.Equal("Install", InstallTexts.For("xx").Title);
        Assert.Equal("Install", InstallTexts.For("").Title);
    }

    [Fact]
    public void Embedding_arguments_give_the_host_handle()
    {
        // ArgumentsFor builds a space-separated switch that TryGetHost reads back.
        Assert.True(EmbedArgs.TryGetHost(EmbedArgs.ArgumentsFor(1234).Split(' '), out var host));
        Assert.Equal(1234, host);
        // The switch name ignores case, takes an "=" value, and accepts a 0x hex value.
        Assert.True(EmbedArgs.TryGetHost(["a", "--EYESUITE-HOST=0x1F"], out host));
        Assert.Equal(0x1F, host);
        // A value may follow as the next argument. An unparsable one is skipped and a later switch
        // is used.
        Assert.True(EmbedArgs.TryGetHost(["--eyesuite-host", "junk", "--eyesuite-host", "7"], out host));
        Assert.Equal(7, host);
        // A zero handle, an empty hex value, a missing value and a null array all give false.
        Assert.False(EmbedArgs.TryGetHost(["--eyesuite-host", "0"], out _));
        Assert.False(EmbedArgs.TryGetHost(["--eyesuite-host=0x"], out _));
        Assert.False(EmbedArgs.TryGetHost(["--eyesuite-host"], out _));
        Assert.False(EmbedArgs.TryGetHost(null!, out _));
    }

    [Fact]
    public void Every_licence_state_but_not_licensed_is_unlocked()
    {
        var license = new TestLicense();
        // TestLicense declares no IsUnlocked of its own, so the property is read through the
        // interface.
        Assert.False(((ILicenseGate)license).IsUnlocked);
        foreach (var state in new[] { ModuleLicenseState.ReadOnly, ModuleLicenseState.Trial, ModuleLicenseState.Licensed })
        {
            license.State = state;
            Assert.True(((ILicenseGate)license).IsUnlocked);
        }
        // Pins the numeric value of NotLicensed at 3.
        Assert.Equal(3, (int)ModuleLicenseState.NotLicensed);
    }
}
