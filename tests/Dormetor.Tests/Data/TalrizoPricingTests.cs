/*
 * Checks the Talrizo pricing pipeline in two steps: turning a pulled snapshot into cache rows, and
 * comparing old and new rows to set review flags. The first test builds one product with a
 * single-unit pack and a ten-unit carton. It runs a price-promotion result and a loyalty result
 * for company 0004 through the mapper and reads the rows back by UPC. The second test passes
 * hand-built cache rows straight to the change detector and checks the flag and summary each row
 * ends up with.
 */
using Dormetor.Data.Talrizo;
using Xunit;

namespace Dormetor.Tests.Data;

public class TalrizoPricingTests
{
    [Fact]
    public void MapToRows_GivesOneRowPerPacking_WithScaledMsrpParentLinksAndUomScopedAllowances()
    {
        var product = new TalrizoProductDto("SKU1", "Red 100s", "Brand", new[]
        {
            new TalrizoPackingDto("000000000017", "Pack", 1m),
            new TalrizoPackingDto("000000000024", "Carton", 10m)
        });
        var prices = new TalrizoPricingResultDto(new[] { product },
            new[] { new TalrizoPerUnitAllowanceDto(new[] { "SKU1" }, null, 8.00m, null, new[] { new TalrizoAllowanceDto(0.5m, null, null, 8.50m) }) },
            new[] { new TalrizoOtherAllowanceDto(new[] { "SKU1" }, new[] { "Pack" }, 2m, 1m, 4m, 3m, 0.75m) },
            null);
        var loyalty = new TalrizoPricingResultDto(new[] { product }, null, null,
            new[] { new TalrizoLoyaltyAllowanceDto(new[] { "SKU1" }, new[] { "Carton" }, 1.00m, 1m, "LP01") });
        var snapshot = new TalrizoPricingSnapshotDto(
            new[] { new TalrizoPricingResultWithCompanyDto("0004", null, prices) },
            new[] { new TalrizoPricingResultWithCompanyDto("0004", "202401", loyalty) },
            Array.Empty<TalrizoSkippedOperatingCompanyDto>());

        // Keying by UPC works because the snapshot holds only one company here; the two-company
        // case below picks its row with Single instead.
        var rows = TalrizoPricingMapper.MapToRows(snapshot, "RCN1", "202503", DateTime.UtcNow).ToDictionary(r => r.Upc);

        Assert.Equal(2, rows.Count);
        var pack = rows["000000000017"];
        var carton = rows["000000000024"];
        // The pack's 8.50 is the figure in the nested allowance entry, not the 8.00 beside it, and
        // the carton's 85.00 is that times its packing quantity of 10.
        Assert.Equal((8.50m, 85.00m), (pack.Msrp, carton.Msrp));
        // The single-unit packing points at the carton as its parent, with the carton's packing
        // quantity as the child count.
        Assert.Equal(("000000000024", 10m), (pack.ParentUpc, pack.ChildQuantity));
        Assert.Null(carton.ParentUpc);
        // The multipack allowance is scoped to Pack and the loyalty allowance to Carton, so each
        // lands on one row only and the other row stays null.
        Assert.Equal((0.75m, null), (pack.MultipackAmount, carton.MultipackAmount));
        Assert.Equal((null, 1.00m, "LP01"), (pack.LoyaltyAmount, carton.LoyaltyAmount, carton.LoyaltyPromotionCode));
        // The price-promotion entry carries no cycle code, so the pull's own one is used.
        Assert.Equal(("202503", "0004", "RCN1"), (pack.CycleCode, pack.OperatingCompany, pack.Rcn));

        // Another company carrying the same SKU gets its own allowances, not the first company's.
        var otherPrices = new TalrizoPricingResultDto(new[] { product }, new[] { new TalrizoPerUnitAllowanceDto(new[] { "SKU1" }, null, 9.00m, null, null) }, null, null);
        // The with expression copies the snapshot and replaces only the price promotions, so
        // company 0005 has no loyalty entry of its own.
        var twoCompanies = snapshot with { PricePromotions = new[] { snapshot.PricePromotions[0], new TalrizoPricingResultWithCompanyDto("0005", null, otherPrices) } };
        var otherPack = TalrizoPricingMapper.MapToRows(twoCompanies, "RCN1", "202503", DateTime.UtcNow).Single(r => r.OperatingCompany == "0005" && r.Upc == "000000000017");
        Assert.Equal((9.00m, null, null), (otherPack.Msrp, otherPack.MultipackAmount, otherPack.LoyaltyAmount));
    }

    [Fact]
    public void ApplyChangeTracking_FlagsNewAndMovedRows_AndKeepsAnUnreviewedFlag()
    {
        // A's MSRP rises and its loyalty amount disappears; B is unchanged but already carries an
        // unreviewed flag and summary; C has no earlier row at all.
        var existing = new[] { Row("A", 8.49m, 1.5m), Row("B", 9m, flag: true, summary: "MSRP 8 -> 9") };
        var fresh = new[] { Row("A", 8.99m), Row("B", 9m), Row("C", 5m) };

        var result = TalrizoPricingChangeDetector.ApplyChangeTracking(fresh, existing);

        // Output follows the order of the fresh rows, and B keeping its old summary shows that an
        // earlier unreviewed flag survives when nothing new differs.
        Assert.Equal(new[] { "A", "B", "C" }, result.Select(r => r.Upc));
        Assert.All(result, r => Assert.True(r.HasUnreviewedChange));
        Assert.Equal(
            new[] { "MSRP 8.49 -> 8.99; Loyalty amount 1.5 -> none", "MSRP 8 -> 9", "New SKU pulled in" },
            result.Select(r => r.ChangeSummary));
    }

    /// <summary>
    /// Only UPC, MSRP, loyalty amount, flag and summary vary on purpose; the Guid and timestamp are
    /// new on every call, yet B still counts as unchanged, so the detector does not compare them.
    /// </summary>
    private static TalrizoPricingCacheRow Row(string upc, decimal? msrp, decimal? loyalty = null, bool flag = false, string? summary = null) =>
        new(Guid.NewGuid(), "RCN1", "SKU1", "Name", "Brand", upc, "Pack", "202503", msrp, null, null, null, null, null, null,
            loyalty, null, DateTime.UtcNow, null, flag, summary);
}
