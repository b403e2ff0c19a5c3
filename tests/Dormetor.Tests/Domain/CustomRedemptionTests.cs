/*
 * Checks CustomRedemptionCalculator, which turns a custom points redemption request into a
 * discount on the basket. Item and entire-quantity scopes discount the first line with the
 * requested product, capped at that line's extended price. Transaction scope caps at the subtotal
 * and splits the discount over the priced lines in proportion to their totals. Bad requests fail
 * when built, and a product missing from the basket fails when calculated.
 */
using Dormetor.Domain;
using Xunit;

namespace Dormetor.Tests.Domain;

public class CustomRedemptionTests
{
    private static TransactionSnapshot Basket(params (string Product, decimal Price, decimal Qty)[] lines) =>
        new(lines.Select(l => new TransactionLineItem(l.Product, "D1", "C1", l.Price, l.Qty)).ToList());

    [Theory]
    [InlineData(CustomRedemptionScope.Item, 10, 7.50, "Custom point redemption - Cola")]
    [InlineData(CustomRedemptionScope.EntireQuantity, 4, 4, "Custom point redemption - Cola (entire quantity)")]
    public void LineScopes_DiscountTheFirstMatchingLine_CappedAtItsExtendedPrice(CustomRedemptionScope scope, double value, double expected, string description)
    {
        // Of the two COLA lines only the first, 2.50 x 3 = 7.50, is used: item scope asks 10 and
        // is cut to 7.50, while entire quantity asks 4, under the cap, so 4 stands.
        var request = new CustomRedemptionRequest(scope, (decimal)value, 50, "COLA", "Cola", 3m);

        var result = CustomRedemptionCalculator.Calculate(request, Basket(("CHIPS", 2m, 1m), ("COLA", 2.50m, 3m), ("COLA", 9m, 1m)));

        Assert.Equal((decimal)expected, result.DiscountAmount);
        Assert.Equal(description, result.Description);
        var adjustment = Assert.Single(result.LineItemAdjustments);
        Assert.Equal(("COLA", (decimal)expected), (adjustment.ProductId, adjustment.Amount));
    }

    [Fact]
    public void TransactionScope_CapsAtSubtotalOfPricedLines_AndSplitsProRata()
    {
        var request = new CustomRedemptionRequest(CustomRedemptionScope.Transaction, 50m, 500);

        // The subtotal is 20 + 0 + 5 x 2 = 30, so the 50 asked is cut to 30; split by line totals
        // 20 and 10, A gets 20 and B gets 10, and the free line gets no adjustment.
        var result = CustomRedemptionCalculator.Calculate(request, Basket(("A", 20m, 1m), ("FREE", 0m, 1m), ("B", 5m, 2m)));

        Assert.Equal(30m, result.DiscountAmount);
        Assert.Equal(new[] { ("A", 20m), ("B", 10m) }, result.LineItemAdjustments.Select(a => (a.ProductId, a.Amount)));

        // A basket of only free lines has a zero subtotal, giving no discount and no adjustments
        // rather than a division error.
        var empty = CustomRedemptionCalculator.Calculate(request, Basket(("FREE", 0m, 1m)));
        Assert.Equal(0m, empty.DiscountAmount);
        Assert.Empty(empty.LineItemAdjustments);
    }

    [Fact]
    public void InvalidRequestsAndMissingLines_Throw()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new CustomRedemptionRequest(CustomRedemptionScope.Transaction, 0m, 10));
        Assert.Throws<ArgumentOutOfRangeException>(() => new CustomRedemptionRequest(CustomRedemptionScope.Transaction, 1m, 0));
        Assert.Throws<ArgumentException>(() => new CustomRedemptionRequest(CustomRedemptionScope.Item, 1m, 10, " "));
        // A product absent from the basket throws rather than giving a zero discount; an undefined
        // scope value is out of range.
        Assert.Throws<InvalidOperationException>(() => CustomRedemptionCalculator.Calculate(
            new CustomRedemptionRequest(CustomRedemptionScope.Item, 1m, 10, "GONE"), Basket(("A", 1m, 1m))));
        Assert.Throws<ArgumentOutOfRangeException>(() => CustomRedemptionCalculator.Calculate(
            new CustomRedemptionRequest((CustomRedemptionScope)99, 1m, 10, "A"), Basket(("A", 1m, 1m))));
    }
}
