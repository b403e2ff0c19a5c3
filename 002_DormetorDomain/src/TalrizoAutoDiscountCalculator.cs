/*
 * Works out per-product automatic discounts for a transaction from configured rules: a multipack
 * amount that scales with the qualifying quantity, and a flat loyalty amount for members.
 * Calculate groups line items by product, picks that product's rule, converts the summed quantity,
 * computes both amounts and caps their sum at the product's extended total. It returns one
 * breakdown per discounted product. ComputeTargetUnitPrice separately turns a desired total into a
 * per-unit figure.
 */
namespace Dormetor.Domain;

public sealed record TalrizoDiscountBreakdown(
    string ProductId,
    decimal MultipackAmount,
    decimal LoyaltyAmount)
{
    public decimal Total => MultipackAmount + LoyaltyAmount;
}

public sealed class TalrizoDiscountRule
{
    public string ProductId { get; }
    public decimal? MultipackAmount { get; }
    public decimal? MultipackMinQty { get; }
    public decimal? MultipackQuantityIncrement { get; }
    public decimal? MultipackMaxQty { get; }
    public decimal? MultipackMaxAmount { get; }
    public decimal? LoyaltyAmount { get; }
    public decimal? LoyaltyMinQty { get; }
    public decimal? ConversionFactor { get; }

    public TalrizoDiscountRule(
        string productId,
        decimal? multipackAmount,
        decimal? multipackMinQty,
        decimal? multipackQuantityIncrement,
        decimal? multipackMaxQty,
        decimal? multipackMaxAmount,
        decimal? loyaltyAmount,
        decimal? loyaltyMinQty,
        decimal? conversionFactor = null)
    {
        ProductId = productId;
        MultipackAmount = multipackAmount;
        MultipackMinQty = multipackMinQty;
        MultipackQuantityIncrement = multipackQuantityIncrement;
        MultipackMaxQty = multipackMaxQty;
        MultipackMaxAmount = multipackMaxAmount;
        LoyaltyAmount = loyaltyAmount;
        LoyaltyMinQty = loyaltyMinQty;
        ConversionFactor = conversionFactor;
    }
}

public static class TalrizoAutoDiscountCalculator
{
    public static IReadOnlyList<TalrizoDiscountBreakdown> Calculate(
        TransactionSnapshot snapshot,
        IReadOnlyList<TalrizoDiscountRule> rules,
        bool hasLoyaltyMember)
    {
        // When several rules share a ProductId, only the first in list order is used.
        var rulesByProduct = rules
            .GroupBy(r => r.ProductId)
            .ToDictionary(g => g.Key, g => g.First());

        var results = new List<TalrizoDiscountBreakdown>();
        foreach (var productLines in snapshot.LineItems.GroupBy(li => li.ProductId))
        {
            if (!rulesByProduct.TryGetValue(productLines.Key, out var rule))
            {
                continue;
            }

            var rawQty = productLines.Sum(li => li.Quantity);
            // A missing or non-positive ConversionFactor leaves the quantity unchanged.
            var convertedQty = rawQty * (rule.ConversionFactor is > 0 ? rule.ConversionFactor.Value : 1m);

            var multipack = ComputeMultipackAmount(rule, convertedQty);
            var loyalty = 0m;
            if (hasLoyaltyMember &&
                rule.LoyaltyAmount is > 0 &&
                rule.LoyaltyMinQty is { } loyaltyMin &&
                convertedQty >= loyaltyMin)
            {
                loyalty = rule.LoyaltyAmount.Value;
            }

            if (multipack <= 0 && loyalty <= 0)
            {
                continue;
            }

            var extendedTotal = productLines.Sum(li => li.ExtendedPrice);
            // The loyalty amount is kept first and the multipack amount shrinks. For example, with
            // a total of 3.00, multipack 2.50 and loyalty 1.00 become 2.00 and 1.00, while a
            // loyalty of 4.00 gives 0 and 3.00.
            if (multipack + loyalty > extendedTotal)
            {
                multipack = Math.Max(0, extendedTotal - loyalty);
                loyalty = extendedTotal - multipack;
            }

            results.Add(new TalrizoDiscountBreakdown(productLines.Key, multipack, loyalty));
        }

        return results;
    }

    public static decimal ComputeTargetUnitPrice(decimal originalUnitPrice, decimal desiredTotal, decimal quantity)
    {
        if (quantity <= 0)
        {
            return originalUnitPrice;
        }

        // Floors the per-unit share to whole cents and returns the original price minus it. For
        // example, a price of 5.00 with a total of 10.00 over quantity 3 gives 3.33 and returns
        // 1.67. A non-positive quantity returns the original price.
        var desiredEachRounded = Math.Floor(desiredTotal / quantity * 100) / 100;
        return originalUnitPrice - desiredEachRounded;
    }

    private static decimal ComputeMultipackAmount(TalrizoDiscountRule rule, decimal quantity)
    {
        if (rule.MultipackAmount is not > 0 ||
            rule.MultipackMinQty is not > 0 ||
            quantity < rule.MultipackMinQty.Value)
        {
            return 0;
        }

        // Rounds down to whole multiples of MultipackMinQty and then applies the caps. For
        // example, with min 2, amount 0.50 and quantity 5, it qualifies 4 units for 2.00, or 3
        // units for 1.50 if MultipackMaxQty is 3.
        var qualifiedQuantity = Math.Floor(quantity / rule.MultipackMinQty.Value) * rule.MultipackMinQty.Value;
        if (rule.MultipackMaxQty is > 0)
        {
            qualifiedQuantity = Math.Min(qualifiedQuantity, rule.MultipackMaxQty.Value);
        }

        var amount = qualifiedQuantity * rule.MultipackAmount.Value;
        if (rule.MultipackMaxAmount is > 0)
        {
            amount = Math.Min(amount, rule.MultipackMaxAmount.Value);
        }

        return amount;
    }
}
