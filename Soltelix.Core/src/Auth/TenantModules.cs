/*
 * Licensed modules as a flags enum with one bit each, combined with bitwise OR, plus preset
 * combinations.
 */
namespace Soltelix.Core.Auth;

[Flags]
public enum TenantModules
{
    None = 0,
    Z2 = 1,
    Sdd = 2,
    Mma = 4,
    Kim = 8,
    PlanTime = 16,
}

public static class TenantModulesDefaults
{
    /// <summary>
    /// Legacy equals 7 (Z2, Sdd, Mma), and All equals 31.
    /// </summary>
    public const TenantModules Legacy = TenantModules.Z2 | TenantModules.Sdd | TenantModules.Mma;
    public const TenantModules All = TenantModules.Z2 | TenantModules.Sdd | TenantModules.Mma | TenantModules.Kim | TenantModules.PlanTime;
}
