/*
 * Holds one immutable pricing snapshot for a SKU: identity and catalogue fields, MSRP and manual
 * price, multi-pack and loyalty terms, timestamps, and a change flag with its summary. Every
 * property is get-only and set once by the constructor, so the change detector makes flagged
 * copies through WithChangeFlag instead of editing rows. EffectivePrice is computed on each read
 * from ManualPrice and MSRP.
 */
using System;

namespace Dormetor.Data.Talrizo;

/// <summary>
/// One refreshed Talrizo SKU pricing row. ChangeSummary describes what moved
/// since the previously stored row.
/// </summary>
public sealed class TalrizoPricingCacheRow
{
    public Guid   Id            { get; }
    public string Rcn           { get; }
    public string SkuGuid       { get; }
    public string SkuName       { get; }
    public string Brand         { get; }
    public string Upc           { get; }
    public string Uom           { get; }
    public string CycleCode     { get; }

    /// <summary>
    /// Null means the value is absent; the change detector shows a move between null and a number
    /// as "none" on the null side.
    /// </summary>
    public decimal? Msrp                    { get; }
    public decimal? ManualPrice             { get; }
    public decimal? MultipackAmount         { get; }
    public decimal? MultipackMinQty         { get; }
    public decimal? MultipackQuantityIncrement { get; }
    public decimal? MultipackMaxQty         { get; }
    public decimal? MultipackMaxAmount      { get; }
    public decimal? LoyaltyAmount           { get; }
    public decimal? LoyaltyMinQty           { get; }
    public string LoyaltyPromotionCode      { get; }

    public decimal? ConversionFactor        { get; }

    public string ParentUpc                 { get; }
    public decimal? ChildQuantity           { get; }

    public string OperatingCompany          { get; }

    /// <summary>
    /// The price to use for this row: a present ManualPrice wins, even if lower
    /// than MSRP; otherwise MSRP is used.
    /// </summary>
    public decimal? EffectivePrice          => ManualPrice ?? Msrp;

    public DateTime  PulledAt    { get; }
    public DateTime? PostedToItemAt { get; }

    /// <summary>
    /// Set by the change detector: true for a new UPC or for any compared field that moved,
    /// otherwise carried over from the stored row, so a detection run never clears it on its own.
    /// </summary>
    public bool   HasUnreviewedChange { get; }
    public string ChangeSummary       { get; }

    /// <summary>
    /// Parameters from hasUnreviewedChange onward are optional and default to false or null, so a
    /// fresh pull can omit them; no argument is validated, and null strings are stored as given.
    /// </summary>
    public TalrizoPricingCacheRow(
        Guid     id,
        string   rcn,
        string   skuGuid,
        string   skuName,
        string   brand,
        string   upc,
        string   uom,
        string   cycleCode,
        decimal? msrp,
        decimal? manualPrice,
        decimal? multipackAmount,
        decimal? multipackMinQty,
        decimal? multipackQuantityIncrement,
        decimal? multipackMaxQty,
        decimal? multipackMaxAmount,
        decimal? loyaltyAmount,
        decimal? loyaltyMinQty,
        DateTime pulledAt,
        DateTime? postedToItemAt,
        bool     hasUnreviewedChange         = false,
        string?  changeSummary               = null,
        decimal? conversionFactor            = null,
        string?  operatingCompany            = null,
        string?  loyaltyPromotionCode        = null,
        string?  parentUpc                   = null,
        decimal? childQuantity               = null)
    {
        Id                          = id;
        Rcn                         = rcn;
        SkuGuid                     = skuGuid;
        SkuName                     = skuName;
        Brand                       = brand;
        Upc                         = upc;
        Uom                         = uom;
        CycleCode                   = cycleCode;
        Msrp                        = msrp;
        ManualPrice                 = manualPrice;
        MultipackAmount             = multipackAmount;
        MultipackMinQty             = multipackMinQty;
        MultipackQuantityIncrement  = multipackQuantityIncrement;
        MultipackMaxQty             = multipackMaxQty;
        MultipackMaxAmount          = multipackMaxAmount;
        LoyaltyAmount               = loyaltyAmount;
        LoyaltyMinQty               = loyaltyMinQty;
        PulledAt                    = pulledAt;
        PostedToItemAt              = postedToItemAt;
        HasUnreviewedChange         = hasUnreviewedChange;
        ChangeSummary               = changeSummary;
        ConversionFactor            = conversionFactor;
        OperatingCompany            = operatingCompany;
        LoyaltyPromotionCode        = loyaltyPromotionCode;
        ParentUpc                   = parentUpc;
        ChildQuantity               = childQuantity;
    }

    /// <summary>
    /// Copies every other value into a new row and replaces only the flag and summary. Arguments
    /// are passed by position, so reordering constructor parameters, or adding a property without
    /// passing it here, would silently shift same-typed values such as the decimal? fields or drop
    /// the new value.
    /// </summary>
    public TalrizoPricingCacheRow WithChangeFlag(bool hasUnreviewedChange, string? changeSummary)
        => new(Id, Rcn, SkuGuid, SkuName, Brand, Upc, Uom, CycleCode,
               Msrp, ManualPrice, MultipackAmount, MultipackMinQty,
               MultipackQuantityIncrement, MultipackMaxQty, MultipackMaxAmount,
               LoyaltyAmount, LoyaltyMinQty,
               PulledAt, PostedToItemAt, hasUnreviewedChange, changeSummary,
               ConversionFactor, OperatingCompany, LoyaltyPromotionCode,
               ParentUpc, ChildQuantity);
}
