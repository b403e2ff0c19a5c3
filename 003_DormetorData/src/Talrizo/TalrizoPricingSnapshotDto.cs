using System.Collections.Generic;

namespace Dormetor.Data.Talrizo;

/// <summary>
/// The proxy's pricing snapshot for one RCN: price promotions and loyalty-fund allowances per
/// operating company, and the companies skipped.
/// </summary>
public sealed record TalrizoPricingSnapshotDto(
    IReadOnlyList<TalrizoPricingResultWithCompanyDto> PricePromotions,
    IReadOnlyList<TalrizoPricingResultWithCompanyDto> LoyaltyFundAllowances,
    IReadOnlyList<TalrizoSkippedOperatingCompanyDto> SkippedOperatingCompanies);
