/*
 * Holds one display row of the pricing grid: the cached row it came from plus preformatted strings
 * for each column, so the view can bind text directly instead of formatting values.
 */
using Dormetor.Data.Talrizo;

namespace Dormetor.Admin;

internal sealed class TalrizoPricingRowViewModel
{
    /// <summary>
    /// Declared non-null but starts as null, so whoever builds the row must assign it before
    /// anything reads it.
    /// </summary>
    public TalrizoPricingCacheRow Source { get; set; } = null!;

    public string Upc { get; set; } = string.Empty;

    public string Brand { get; set; } = string.Empty;

    public string SkuName { get; set; } = string.Empty;

    public string Uom { get; set; } = string.Empty;

    public string ParentChildDisplay { get; set; } = string.Empty;

    public string CurrentPriceDisplay { get; set; } = string.Empty;

    public string MsrpDisplay { get; set; } = string.Empty;

    public string ManualPriceInput { get; set; } = string.Empty;

    public string MultipackDisplay { get; set; } = string.Empty;

    public string LoyaltyDisplay { get; set; } = string.Empty;

    public string ChangeDisplay { get; set; } = string.Empty;

    public string ChangeSummaryDisplay { get; set; } = string.Empty;

    public string ItemStatus { get; set; } = string.Empty;
}
