using System;
using System.Collections.Generic;
using System.Linq;

namespace Dormetor.Data.Talrizo
{
    public static class TalrizoPricingMapper
    {
        public static IReadOnlyList<TalrizoPricingCacheRow> MapToRows(
            TalrizoPricingSnapshotDto snapshot,
            string rcn,
            string cycleCode,
            DateTime pulledAt)
        {
            // Every allowance list is flattened across each company's requests and kept by operating
            // company, so the lookups below match on SKU GUID within the product's own company.
            var perUnitByCompany = snapshot.PricePromotions
                .SelectMany(r => (r.Result.PerUnitAllowances ?? Array.Empty<TalrizoPerUnitAllowanceDto>()).Select(a => (r.OperatingCompany, a)))
                .ToLookup(x => x.OperatingCompany, x => x.a);
            var otherByCompany = snapshot.PricePromotions
                .SelectMany(r => (r.Result.OtherAllowances ?? Array.Empty<TalrizoOtherAllowanceDto>()).Select(a => (r.OperatingCompany, a)))
                .ToLookup(x => x.OperatingCompany, x => x.a);
            var loyaltyByCompany = snapshot.LoyaltyFundAllowances
                .SelectMany(r => (r.Result.LoyaltyAllowances ?? Array.Empty<TalrizoLoyaltyAllowanceDto>()).Select(a => (r.OperatingCompany, a)))
                .ToLookup(x => x.OperatingCompany, x => x.a);

            var rows = new List<TalrizoPricingCacheRow>();

            // Group by operating company first — same UPC may legitimately appear under multiple companies.
            // Within each company, dedupe products by SKU GUID (a product may appear in both endpoints).
            var productsByCompany = new Dictionary<string, Dictionary<string, (TalrizoProductDto Product, string CycleCode)>>();

            // Keeps the first entry seen per company and SKU GUID, so the pass over price
            // promotions wins over loyalty data for both the product and its cycle code.
            void MergeProducts(IEnumerable<TalrizoPricingResultWithCompanyDto> entries)
            {
                foreach (var entry in entries)
                {
                    if (!productsByCompany.TryGetValue(entry.OperatingCompany, out var bySku))
                    {
                        // SKU GUIDs are compared case-insensitively here, but FindBySkuGuid
                        // matches them with the list's own Contains, so a case difference can
                        // merge products yet miss their allowances.
                        bySku = new Dictionary<string, (TalrizoProductDto, string)>(StringComparer.OrdinalIgnoreCase);
                        productsByCompany[entry.OperatingCompany] = bySku;
                    }
                    foreach (var product in entry.Result.Products ?? Array.Empty<TalrizoProductDto>())
                    {
                        if (string.IsNullOrWhiteSpace(product.SKUGUID)) continue;
                        if (bySku.ContainsKey(product.SKUGUID)) continue;
                        bySku[product.SKUGUID] = (product, entry.CycleCode);
                    }
                }
            }

            MergeProducts(snapshot.PricePromotions);
            MergeProducts(snapshot.LoyaltyFundAllowances);

            foreach (var companyEntry in productsByCompany)
            {
                var operatingCompany = companyEntry.Key;
                foreach (var (product, productCycleCode) in companyEntry.Value.Values)
                {
                    if (string.IsNullOrWhiteSpace(product.SKUGUID)) continue;

                    // Falls back to the snapshot-wide cycle code only when the entry carried none.
                    var effectiveCycleCode = productCycleCode ?? cycleCode;

                    // Takes the first allowance whose SKU list holds this GUID; later matches for
                    // the same SKU are ignored.
                    var perUnit = FindBySkuGuid(perUnitByCompany[operatingCompany], a => a.SKUGUID, product.SKUGUID);
                    var other = FindBySkuGuid(otherByCompany[operatingCompany], a => a.SKUGUID, product.SKUGUID);
                    var loyalty = FindBySkuGuid(loyaltyByCompany[operatingCompany], a => a.SKUGUID, product.SKUGUID);

                    var packings = product.Packings ?? Array.Empty<TalrizoPackingDto>();
                    // Computed once per product because parent links only ever point to packings
                    // of the same product.
                    var parentChildByUpc = ComputeParentChildRelationships(packings);

                    foreach (var packing in packings)
                    {
                        if (string.IsNullOrWhiteSpace(packing.UPC)) continue;

                        // Only apply an allowance when its EligibleUOM list includes this packing's UOM.
                        // Defensive against mixed-UOM SKUs where multiple pricing rows exist for one product.
                        var perUnitForPacking = perUnit != null && AppliesToUom(perUnit.EligibleUOM, packing.UOM) ? perUnit : null;
                        var otherForPacking = other != null && AppliesToUom(other.EligibleUOM, packing.UOM) ? other : null;
                        var loyaltyForPacking = loyalty != null && AppliesToUom(loyalty.EligibleUOM, packing.UOM) ? loyalty : null;

                        // Scale the MSRP by the packing's conversion factor (1 when none is given).
                        var msrp = perUnitForPacking?.Allowances?.FirstOrDefault()?.MaxSuggestedRetailSellingPrice ?? perUnitForPacking?.MSRP;
                        // A null, zero or negative factor is treated as 1, so the MSRP stays
                        // unscaled; for example 8.50 with factor 10 gives 85.00.
                        var conversion = packing.ConversionFactor is > 0 ? packing.ConversionFactor.Value : 1m;
                        var msrpForPacking = msrp.HasValue ? msrp.Value * conversion : (decimal?)null;

                        // The largest packing and packings without a positive factor have no
                        // parent and get null ParentUpc and ChildQuantity.
                        var hasParent = parentChildByUpc.TryGetValue(packing.UPC, out var parentInfo);

                        // Review, manual price and posting fields start empty; the repository
                        // never overwrites ManualPrice or PostedToItemAt on an existing UPC.
                        rows.Add(new TalrizoPricingCacheRow(
                            id: Guid.NewGuid(),
                            rcn: rcn,
                            skuGuid: product.SKUGUID,
                            skuName: product.SKUName,
                            brand: product.Brand,
                            upc: packing.UPC,
                            uom: packing.UOM,
                            cycleCode: effectiveCycleCode,
                            msrp: msrpForPacking,
                            manualPrice: null,
                            multipackAmount: otherForPacking?.ManufacturerFundedAmount,
                            multipackMinQty: otherForPacking?.MinimumQuantity,
                            multipackQuantityIncrement: otherForPacking?.QuantityIncrements,
                            multipackMaxQty: otherForPacking?.MaximumQuantity,
                            multipackMaxAmount: otherForPacking?.MaximumAllowancePerTransaction,
                            loyaltyAmount: loyaltyForPacking?.ManufacturerFundedAmount,
                            loyaltyMinQty: loyaltyForPacking?.MinimumQuantity,
                            pulledAt: pulledAt,
                            postedToItemAt: null,
                            hasUnreviewedChange: false,
                            changeSummary: null,
                            conversionFactor: packing.ConversionFactor,
                            operatingCompany: operatingCompany,
                            loyaltyPromotionCode: loyaltyForPacking?.LoyaltyFundPromotionCode,
                            parentUpc: hasParent ? parentInfo!.ParentUpc : null,
                            childQuantity: hasParent ? parentInfo!.ChildQuantity : null));
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// Returns true if the packing UOM is in the allowance's EligibleUOM list. Defensive against
        /// mixed-UOM SKUs where multiple pricing rows exist for one product (e.g. Discount Fee).
        /// </summary>
        private static bool AppliesToUom(IReadOnlyList<string>? eligibleUom, string? packingUom)
        {
            // An empty or missing eligibility list, or a packing with no UOM, counts as a match,
            // so the allowance applies.
            if (eligibleUom == null || eligibleUom.Count == 0 || string.IsNullOrWhiteSpace(packingUom))
                return true;

            return eligibleUom.Any(u => string.Equals(u, packingUom, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// For each packing, finds the packing of the same product with the smallest conversion factor
        /// that is strictly larger than its own. That packing is the parent, and the child quantity is
        /// how many of this packing fit into it (parent factor / own factor).
        /// The largest packing and packings without a positive ConversionFactor get no entry.
        /// </summary>
        private static Dictionary<string, (string ParentUpc, decimal ChildQuantity)> ComputeParentChildRelationships(IReadOnlyList<TalrizoPackingDto> packings)
        {
            var result = new Dictionary<string, (string, decimal)>(StringComparer.OrdinalIgnoreCase);
            var withFactors = packings
                .Where(p => !string.IsNullOrWhiteSpace(p.UPC) && p.ConversionFactor is > 0)
                .Select(p => (Upc: p.UPC!, Cf: p.ConversionFactor!.Value))
                .ToList();

            foreach (var packing in withFactors)
            {
                // Equal factors are never parent and child, so two packings sharing a factor both
                // point at the next larger one.
                var strictlyLarger = withFactors.Where(sibling => sibling.Cf > packing.Cf);
                var parent = strictlyLarger.OrderBy(sibling => sibling.Cf).FirstOrDefault();
                if (parent.Upc is null) continue;
                // Child quantity is parent factor over own factor, e.g. 10 / 1 = 10; it can be
                // fractional when factors do not divide evenly.
                result[packing.Upc] = (parent.Upc, parent.Cf / packing.Cf);
            }

            return result;
        }

        /// <summary>
        /// Returns null when no allowance lists the GUID or the list is null.
        /// </summary>
        private static T? FindBySkuGuid<T>(
            IEnumerable<T> allowances,
            Func<T, IReadOnlyList<string>?> skuGuidSelector,
            string skuGuid) where T : class
            => allowances.FirstOrDefault(a => skuGuidSelector(a)?.Contains(skuGuid) == true);
    }
}
