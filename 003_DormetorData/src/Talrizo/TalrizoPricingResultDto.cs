using System.Collections.Generic;

namespace Dormetor.Data.Talrizo;

/// <summary>
/// One operating company's pricing result: its products and the allowances that apply to them.
/// </summary>
public sealed record TalrizoPricingResultDto(
    IReadOnlyList<TalrizoProductDto>? Products,
    IReadOnlyList<TalrizoPerUnitAllowanceDto>? PerUnitAllowances,
    IReadOnlyList<TalrizoOtherAllowanceDto>? OtherAllowances,
    IReadOnlyList<TalrizoLoyaltyAllowanceDto>? LoyaltyAllowances);
