namespace Soltelix.Core.Auth;

/// <summary>
/// Přístup k firemním modulům. Bez modulů u uživatele platí <see cref="TenantModulesDefaults.Legacy"/>.
/// </summary>
public static class ModuleAccess
{
    public static TenantModules Of(AuthUserInfo? user) => user?.Modules ?? TenantModulesDefaults.Legacy;

    /// <summary>
    /// All flags in module must be present. Passing None always yields true.
    /// </summary>
    public static bool IsEnabled(AuthUserInfo? user, TenantModules module) =>
        (Of(user) & module) == module;

    /// <summary>Modul, pod který typ dokumentu patří, nebo <c>null</c> — typ bez modulu smí otevřít každý.</summary>
    public static TenantModules? ModuleOfType(string? docType) => docType switch
    {
        "Z2Analysis" => TenantModules.Z2,
        "SddAnalysis" => TenantModules.Sdd,
        "MmaStudy" => TenantModules.Mma,
        "KimAssessment" => TenantModules.Kim,
        "KimMulti" => TenantModules.Kim,
        "PlanTime" => TenantModules.PlanTime,
        _ => null,
    };

    /// <summary>
    /// Takes the flags directly, so the Legacy default for a null user does not apply here.
    /// </summary>
    public static bool IsTypeEnabled(TenantModules modules, string? docType) =>
        ModuleOfType(docType) is { } module ? (modules & module) == module : true;
}
