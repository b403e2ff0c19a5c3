/*
 * Marks which freshly pulled pricing rows differ from the stored rows, matching them by UPC. The
 * result holds exactly one output row per fresh row, in the same order, and stored rows with no
 * fresh counterpart are left out. Each output row is a copy made by WithChangeFlag, and
 * AddIfChanged builds one text entry for each field that moved.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dormetor.Data.Talrizo;

public static class TalrizoPricingChangeDetector
{
    /// <summary>
    /// Per-row diff-and-format: compares each fresh row with the stored row of
    /// the same UPC and names every pricing field that moved in ChangeSummary.
    /// </summary>
    public static IReadOnlyList<TalrizoPricingCacheRow> ApplyChangeTracking(
        IReadOnlyList<TalrizoPricingCacheRow> freshRows,
        IReadOnlyList<TalrizoPricingCacheRow> existingRows)
    {
        // ToDictionary throws if two stored rows share a UPC or if a stored UPC is null, so the
        // stored set must be unique by UPC.
        var existingByUpc = existingRows.ToDictionary(r => r.Upc);
        var result = new List<TalrizoPricingCacheRow>();

        foreach (var row in freshRows)
        {
            if (!existingByUpc.TryGetValue(row.Upc, out var old))
            {
                result.Add(row.WithChangeFlag(true, "New SKU pulled in"));
                continue;
            }

            var changes = new List<string>();

            // Only these eight fields are compared; a change to ManualPrice, ConversionFactor or
            // any other field alone yields no entry.
            AddIfChanged(changes, "MSRP",                 old.Msrp,                        row.Msrp);
            AddIfChanged(changes, "Multi-pack amount",    old.MultipackAmount,             row.MultipackAmount);
            AddIfChanged(changes, "Multi-pack min qty",   old.MultipackMinQty,             row.MultipackMinQty);
            AddIfChanged(changes, "Multi-pack group size", old.MultipackQuantityIncrement, row.MultipackQuantityIncrement);
            AddIfChanged(changes, "Multi-pack max qty",   old.MultipackMaxQty,             row.MultipackMaxQty);
            AddIfChanged(changes, "Multi-pack max amount", old.MultipackMaxAmount,          row.MultipackMaxAmount);
            AddIfChanged(changes, "Loyalty amount",       old.LoyaltyAmount,               row.LoyaltyAmount);
            AddIfChanged(changes, "Loyalty min qty",      old.LoyaltyMinQty,               row.LoyaltyMinQty);

            result.Add(changes.Count > 0
                ? row.WithChangeFlag(true, string.Join("; ", changes))
                // No new delta, but keep any still-unresolved flag from a prior
                // run rather than silently clearing it before someone reviews it.
                : row.WithChangeFlag(old.HasUnreviewedChange, old.ChangeSummary));
        }

        return result;
    }

    private static void AddIfChanged(List<string> changes, string label, decimal? oldValue, decimal? newValue)
    {
        // Lifted decimal equality treats two nulls as equal and ignores scale, so 2.5 and 2.50
        // give no entry. A move from 2.5 to 2.75 gives "MSRP 2.5 -> 2.75", because "0.####" drops
        // trailing zeros and rounds past four decimals.
        if (oldValue == newValue) return;
        var o = oldValue is null ? "none" : oldValue.Value.ToString("0.####");
        var n = newValue is null ? "none" : newValue.Value.ToString("0.####");
        changes.Add($"{label} {o} -> {n}");
    }
}
