namespace Dormetor.Data.Talrizo;

/// <summary>
/// Promotional allowance entry with its amount, validity dates and maximum suggested
/// retail selling price.
/// </summary>
public sealed record TalrizoAllowanceDto(
    decimal? Amount,
    string? StartDate,
    string? EndDate,
    decimal? MaxSuggestedRetailSellingPrice);
