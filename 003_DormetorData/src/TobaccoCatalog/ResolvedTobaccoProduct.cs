namespace Dormetor.Data.TobaccoCatalog;

/// <summary>
/// The product data a scan-data line reports for one UPC, and the tier it came from.
/// </summary>
public sealed record ResolvedTobaccoProduct(
    string SkuCode,
    string SkuDescription,
    string UnitOfMeasure,
    decimal ConsumerUnitsPerUnit,
    string Manufacturer,
    string Category,
    TobaccoResolutionTier Tier,
    string? LoyaltyPromotionCode);
