using EyeSuite.Core.Bus;
using EyeSuite.Core.Catalog;
using EyeSuite.Core.Licensing;
using EyeSuite.Core.Modules;

// Several tests share static state (data folder, install root, current host and link, the pipe).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EyeSuite.Core.Tests;

/// <summary>A module as a tool hands it in: it keeps the context it was attached with.</summary>
sealed class TestModule(string id = "modbus") : IEyeModule
{
    public string Id => id;
    public string DisplayName => "Test " + id;
    public string ShortName => id;
    public IModuleContext? Context { get; private set; }
    public int Detached { get; private set; }
    public void Attach(IModuleContext context) => Context = context;
    public void Detach() { Detached++; Context = null; }
}

/// <summary>A licence as a tool hands it in; it reports no licence unless a test sets a state.</summary>
sealed class TestLicense : ILicenseGate
{
    ModuleLicenseState _state = ModuleLicenseState.NotLicensed;
    public ModuleLicenseState State
    {
        get => _state;
        set { _state = value; StateChanged?.Invoke(); }
    }
    public DateTime? Expiry { get; set; }
    public event Action? StateChanged;
    public Task<bool> EnsureUnlockedAsync(string featureName) => Task.FromResult(false);
}

/// <summary>Points the data folder and the install root at fresh temporary folders.</summary>
sealed class TempFolders : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("eyesuite-").FullName;

    public TempFolders()
    {
        ToolStatusStore.DataFolder = System.IO.Path.Combine(Path, "data");
        InstallLocation.Root = System.IO.Path.Combine(Path, "install");
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch { }
    }
}

static class Test
{
    public static void WaitUntil(Func<bool> condition, string what) =>
        Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(10)), "timed out waiting for " + what);

    public static BusEvent Event(object? value, string address = "1/2/3") =>
        new(new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc), Protocols.Modbus, "modbus",
            BusEventKind.Read, address, "HR " + address, "temperature", value, value?.ToString() ?? "", null, 1.5, "ch1");
}
