namespace Dormetor.Domain;

/// <summary>
/// A single enriched scan-data line: one SKU on one receipt, with its
/// product metadata folded in and any promotion data provided for the line.
/// </summary>
public sealed record ScanDataEnrichedLine(
    Guid Id,
    int TransactionNumber,
    DateTime TransactionDate,
    TimeSpan TransactionTime,
    string Upc,
    decimal QuantitySold,
    decimal FinalSalesPrice,
    decimal? MultipackDiscountAmount,
    decimal? LoyaltyDiscountAmount,
    string? LoyaltyId,
    string SkuCode,
    string SkuDescription,
    string UnitOfMeasure,
    decimal ConsumerUnitsPerUnit,
    string Manufacturer,
    string Category,
    string? LoyaltyPromotionCode = null);
