using System.Collections.Generic;

namespace Dormetor.Data.Talrizo;

/// <summary>
/// Per-unit allowance — a single promotional set, optionally multi-SKU + multi-UOM,
/// holding its allowances as nested <see cref="TalrizoAllowanceDto"/> entries.
/// </summary>
public sealed record TalrizoPerUnitAllowanceDto(
    IReadOnlyList<string>? SKUGUID,
    IReadOnlyList<string>? EligibleUOM,
    decimal? MSRP,
    decimal? NonPromotedEligiblePrice,
    IReadOnlyList<TalrizoAllowanceDto>? Allowances);
