namespace Dormetor.Data.Talrizo;

/// <summary>
/// An operating company the proxy returned no data for, with the reason.
/// </summary>
public sealed record TalrizoSkippedOperatingCompanyDto(
    string OperatingCompany,
    string Reason);
