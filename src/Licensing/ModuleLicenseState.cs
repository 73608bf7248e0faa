namespace EyeSuite.Core.Licensing;

/// <summary>
/// License state of a module.
/// </summary>
public enum ModuleLicenseState { ReadOnly, Trial, Licensed, NotLicensed }
