using System.Collections.Generic;

namespace Dormetor.Data.Talrizo;

/// <summary>
/// Quantity-based allowance, optionally multi-SKU + multi-UOM, with its quantity limits
/// and the manufacturer-funded amount.
/// </summary>
public sealed record TalrizoOtherAllowanceDto(
    IReadOnlyList<string>? SKUGUID,
    IReadOnlyList<string>? EligibleUOM,
    decimal? MinimumQuantity,
    decimal? QuantityIncrements,
    decimal? MaximumQuantity,
    decimal? MaximumAllowancePerTransaction,
    decimal? ManufacturerFundedAmount);
