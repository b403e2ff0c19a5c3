using System.Collections.Generic;

namespace Dormetor.Data.Talrizo;

/// <summary>
/// Loyalty-fund allowance, optionally multi-SKU + multi-UOM, with its manufacturer-funded amount,
/// minimum quantity and promotion code.
/// </summary>
public sealed record TalrizoLoyaltyAllowanceDto(
    IReadOnlyList<string>? SKUGUID,
    IReadOnlyList<string>? EligibleUOM,
    decimal? ManufacturerFundedAmount,
    decimal? MinimumQuantity,
    string? LoyaltyFundPromotionCode);
