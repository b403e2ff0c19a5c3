/*
 * Checks TalrizoAutoDiscountCalculator, which works out per-product multipack and loyalty
 * discounts for a basket from the matching rules. A product's quantity is pooled across its lines,
 * converted by an optional unit factor, rounded down to multiples of the multipack minimum and
 * capped by quantity and by amount. Loyalty needs a member and a minimum quantity and is given
 * once per product. The two amounts together are cut to the extended price, and
 * ComputeTargetUnitPrice turns a desired discount into a new unit price.
 */
using Dormetor.Domain;
using Xunit;

namespace Dormetor.Tests.Domain;

public class TalrizoAutoDiscountTests
{
    private static TransactionSnapshot Basket(params (string Product, decimal Price, decimal Qty)[] lines) =>
        new(lines.Select(l => new TransactionLineItem(l.Product, "D1", "C1", l.Price, l.Qty)).ToList());

    /// <summary>
    /// Arguments in order: product, multipack amount and minimum, a third value left null here,
    /// multipack caps on quantity and amount, loyalty amount and minimum, and the unit factor.
    /// </summary>
    private static TalrizoDiscountRule Rule(decimal? mpAmount = 0.50m, decimal? mpMin = 2m, decimal? maxQty = null, decimal? maxAmount = null,
        decimal? loyalty = 1m, decimal? loyaltyMin = 1m, decimal? factor = null) =>
        new("CIG", mpAmount, mpMin, null, maxQty, maxAmount, loyalty, loyaltyMin, factor);

    [Fact]
    public void Calculate_GivesMultipackPerQualifiedUnitAndLoyaltyPerProduct()
    {
        // 7 units over two lines: 6 qualify in multiples of 2, at 0.50 each.
        var result = TalrizoAutoDiscountCalculator.Calculate(Basket(("CIG", 8m, 4m), ("GUM", 1m, 9m), ("CIG", 8m, 3m)), new[] { Rule() }, true);

        // Multipack is 6 x 0.50 = 3 and loyalty 1 is given once for CIG, not per line; GUM has no
        // rule and gets no entry.
        Assert.Equal(new TalrizoDiscountBreakdown("CIG", 3m, 1m), Assert.Single(result));
    }

    [Theory]
    [InlineData(7, 4.0, null, null, 2.0)]       // 6 qualifying units capped at 4
    [InlineData(7, null, 1.25, null, 1.25)]   // 3.00 capped at 1.25
    [InlineData(1, null, null, 10.0, 5.0)]      // one carton converts to ten units
    [InlineData(1, null, null, -1.0, 0.0)]      // a non-positive factor counts as 1: below the minimum
    public void Multipack_RoundsDownToMultiplesOfTheMinimum_ThenCaps(int qty, double? maxQty, double? maxAmount, double? factor, double expected)
    {
        // Loyalty is off so only multipack is summed: with 7 units and cap 4, 4 x 0.50 = 2.00;
        // with factor 10 one unit counts as 10, and 10 x 0.50 = 5.00.
        var rule = Rule(maxQty: (decimal?)maxQty, maxAmount: (decimal?)maxAmount, factor: (decimal?)factor, loyalty: null);

        var result = TalrizoAutoDiscountCalculator.Calculate(Basket(("CIG", 10m, qty)), new[] { rule }, true);

        Assert.Equal((decimal)expected, result.Sum(r => r.MultipackAmount));
    }

    [Fact]
    public void Loyalty_NeedsAMemberAndTheMinimumQuantity()
    {
        var rule = Rule(mpAmount: null, loyaltyMin: 2m);
        // Multipack is off: a non-member gets nothing, a member with 1 unit is below the loyalty
        // minimum of 2, and a member with 2 units gets loyalty 1.
        Assert.Empty(TalrizoAutoDiscountCalculator.Calculate(Basket(("CIG", 8m, 2m)), new[] { rule }, false));
        Assert.Empty(TalrizoAutoDiscountCalculator.Calculate(Basket(("CIG", 8m, 1m)), new[] { rule }, true));
        Assert.Equal(1m, Assert.Single(TalrizoAutoDiscountCalculator.Calculate(Basket(("CIG", 8m, 2m)), new[] { rule }, true)).LoyaltyAmount);
    }

    [Theory]
    [InlineData(5, 4, 3, 2, 3)]     // over the cap, multipack shrinks first
    [InlineData(2, 0, 3, 0, 2)]     // loyalty alone is cut to the line total
    public void Calculate_CapsTheSumAtTheExtendedPrice(int total, int multipack, int loyalty, int expectedMultipack, int expectedLoyalty)
    {
        // One unit priced at the total: multipack 4 plus loyalty 3 is 7 against 5, so multipack
        // drops to 2 and loyalty keeps 3; loyalty 3 alone against 2 becomes 2.
        var rule = Rule(mpAmount: multipack == 0 ? (decimal?)null : multipack, mpMin: 1m, loyalty: loyalty);

        var result = Assert.Single(TalrizoAutoDiscountCalculator.Calculate(Basket(("CIG", total, 1m)), new[] { rule }, true));

        Assert.Equal((expectedMultipack, expectedLoyalty), ((int)result.MultipackAmount, (int)result.LoyaltyAmount));
    }

    /// <summary>
    /// 1.00 over 3 units is 0.333..., rounded down to 0.33 off each unit, giving 4.67; a quantity
    /// of 0 leaves the price unchanged instead of dividing by zero.
    /// </summary>
    [Theory]
    [InlineData(5.00, 1.00, 3, 4.67)]   // 0.33 off each unit
    [InlineData(5.00, 1.00, 0, 5.00)]
    public void ComputeTargetUnitPrice_SpreadsTheDiscountRoundedDownPerUnit(double unitPrice, double desired, int qty, double expected) =>
        Assert.Equal((decimal)expected, TalrizoAutoDiscountCalculator.ComputeTargetUnitPrice((decimal)unitPrice, (decimal)desired, qty));
}
