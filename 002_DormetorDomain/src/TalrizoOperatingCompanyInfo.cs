namespace Dormetor.Domain;

/// <summary>
/// Single source of truth for the operating-company ↔ manufacturer ↔ category mapping.
/// </summary>
public static class TalrizoOperatingCompanyInfo
{
    // The five operating companies in scope, keyed by operating company code.
    public const string PMUSA = "0004";
    public const string USSTC = "1070";
    public const string JMC = "2000";
    public const string Helix = "1077";
    public const string NJOY = "1082";

    /// <summary>
    /// Returns null for any code outside the five constants, so callers must handle an unmapped
    /// operating company.
    /// </summary>
    public static string? GetManufacturerName(string operatingCompanyCode) => operatingCompanyCode switch
    {
        PMUSA => "PM USA",
        USSTC => "USSTC",
        JMC => "JMC",
        Helix => "Helix Innovations",
        NJOY => "NJOY, LLC",
        _ => null,
    };

    /// <summary>
    /// Same five keys as the manufacturer map; an unmapped code yields null rather than a default
    /// category.
    /// </summary>
    public static string? GetCategoryCode(string operatingCompanyCode) => operatingCompanyCode switch
    {
        PMUSA => "CIG",
        USSTC => "MST",
        JMC => "CIGAR",
        Helix => "ONP",
        NJOY => "EVAPOR",
        _ => null,
    };
}
