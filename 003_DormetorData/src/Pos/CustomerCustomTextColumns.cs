namespace Dormetor.Data.Pos;

/// <summary>
/// Valid names of the <c>Customer.CustomText1</c>..<c>CustomText5</c> free-text columns.
/// Column names cannot be parameterized, so validating against this fixed list at the repository
/// boundary keeps their interpolation into SQL safe.
/// </summary>
public static class CustomerCustomTextColumns
{
    /// <summary>
    /// The order matches the column suffix numbers 1 to 5.
    /// </summary>
    public static readonly string[] All = ["CustomText1", "CustomText2", "CustomText3", "CustomText4", "CustomText5"];

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "customtext1" is rejected.
    /// </summary>
    public static bool IsValid(string? column) => column is not null && All.Contains(column, StringComparer.Ordinal);
}
