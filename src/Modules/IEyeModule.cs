using EyeSuite.Core.Bus;
using EyeSuite.Core.Licensing;

namespace EyeSuite.Core.Modules;

/// <summary>
/// Module contract: a module can be attached to and detached from the suite.
/// </summary>
public interface IEyeModule
{
    string Id { get; }
    string DisplayName { get; }
    string ShortName { get; }
    /// <summary>
    /// The context provides the shared bus and the license gate. A module subscribes through
    /// context.Bus and should dispose those subscriptions in Detach.
    /// </summary>
    void Attach(IModuleContext context);
    void Detach();
}

/// <summary>
/// Context injected into every module by the suite.
/// </summary>
public interface IModuleContext
{
    IEventBus Bus { get; }
    ILicenseGate License { get; }
    /// <summary>
    /// Distinguishes running inside the suite from running as a standalone host of the module.
    /// </summary>
    bool IsSuite { get; }
}
