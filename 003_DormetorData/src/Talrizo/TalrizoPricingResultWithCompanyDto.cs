namespace Dormetor.Data.Talrizo;

/// <summary>
/// A pricing result tagged with its operating company code and, when given, its cycle code.
/// </summary>
public sealed record TalrizoPricingResultWithCompanyDto(
    string OperatingCompany,
    string? CycleCode,
    TalrizoPricingResultDto Result);
