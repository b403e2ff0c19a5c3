/*
 * Exercises the reward redemption rules: each discount strategy's amount and per-line split, each
 * strategy's own validation, the registry that maps a reward type name to its strategy, and the
 * validation pipeline that runs before a redemption. Helpers build a basket of transaction lines
 * and wrap it, with a reward and an optional cashier-selected product, into a redemption context.
 * The pipeline helper adds the member's points balance, usage counts and already-applied rewards.
 * Every pipeline check runs against a fixed clock, so the active-window and expiry cases stay
 * deterministic.
 */
using Dormetor.Domain;
using Xunit;

namespace Dormetor.Tests.Domain;

public class RedemptionTests
{
    private static readonly DateTimeOffset Now = new(2025, 6, 4, 12, 0, 0, TimeSpan.Zero);

    private static TransactionLineItem Line(string product, decimal unitPrice, decimal qty = 1m, string cat = "C1") =>
        new(product, "D1", cat, unitPrice, qty);

    private static RedemptionContext Context(Reward reward, string? selected, params TransactionLineItem[] lines) =>
        new(new TransactionSnapshot(lines), reward, selected);

    /// <summary>
    /// Every reward built here costs 100 points, which the pipeline helper's default balance
    /// exactly covers.
    /// </summary>
    private static Reward Reward(string type) => Dormetor.Domain.Reward.Create("R", type, 100);

    [Fact]
    public void PercentageDiscount_TakesPercentOfEligibleLines_SplitProRata_AndCapped()
    {
        var reward = Reward("PercentageDiscount").WithPercentValue(15m).WithEligibleCategories("C1");
        // Only the C1 lines count: 15% of 10 + 30 is 6.00, split 1.50 and 4.50 in proportion to
        // each line, while the 100.00 line in C2 is ignored.
        var result = new PercentageDiscountStrategy().Apply(Context(reward, null, Line("A", 10m), Line("B", 30m), Line("X", 100m, cat: "C2")));

        Assert.Equal(6m, result.DiscountAmount);
        Assert.Equal(new[] { ("A", 1.5m), ("B", 4.5m) }, result.LineItemAdjustments.Select(a => (a.ProductId, a.Amount)));
        // 15% of 40.00 would be 6.00, so the 5.00 maximum discount wins.
        Assert.Equal(5m, new PercentageDiscountStrategy().Apply(Context(reward.WithMaximumDiscountValue(5m), null, Line("A", 40m))).DiscountAmount);
        // 15% of 10.01 is 1.5015: the discount is rounded to cents, so it equals the sum of the line parts.
        var odd = new PercentageDiscountStrategy().Apply(Context(reward, null, Line("A", 3.33m), Line("B", 6.68m)));
        Assert.Equal((1.50m, 1.50m), (odd.DiscountAmount, odd.LineItemAdjustments.Sum(a => a.Amount)));
    }

    [Theory]
    [InlineData(10, null, 6)]   // clamped to the eligible subtotal
    [InlineData(10, 5, 5)]      // then to the maximum discount
    public void FixedDollarDiscount_IsClampedToEligibleSubtotalThenCap(int dollars, int? cap, int expected)
    {
        var reward = Reward("FixedDollarDiscount").WithDollarValue(dollars);
        if (cap is { } c) reward = reward.WithMaximumDiscountValue(c);

        // The basket subtotal is 2 + 4 = 6, so a 10 dollar reward drops to 6 and a cap of 5 lowers
        // it further; in both cases the line adjustments add up to the discount.
        var result = new FixedDollarDiscountStrategy().Apply(Context(reward, null, Line("A", 2m), Line("B", 4m)));

        Assert.Equal(expected, result.DiscountAmount);
        Assert.Equal(expected, result.LineItemAdjustments.Sum(a => a.Amount));
    }

    [Fact]
    public void FreeItem_DiscountsOneUnitOfTheRewardProduct()
    {
        var reward = Reward("FreeItem").WithRewardProducts("B");
        // B sells two units at 3.00, but only one unit is discounted, so the discount is 3.00 and
        // A is left untouched.
        var result = new FreeItemStrategy().Apply(Context(reward, null, Line("A", 9m), Line("B", 3m, 2m)));

        Assert.Equal(3m, result.DiscountAmount);
        Assert.Equal("B", Assert.Single(result.LineItemAdjustments).ProductId);
    }

    [Theory]
    [InlineData(null, "B", 2)]   // cheapest eligible unit by default
    [InlineData("A", "A", 5)]    // the cashier's pick
    public void FreeItemFromCategory_MakesOneEligibleUnitFree(string? selected, string expectedProduct, int expectedAmount)
    {
        var reward = Reward("FreeItemFromCategory").WithEligibleCategories("C1");
        // X is cheaper at 1.00 but sits in C2, so without a selection the cheapest eligible unit
        // is B at 2.00; selecting A frees one A unit at 5.00 even though it costs more.
        var result = new FreeItemFromCategoryStrategy().Apply(Context(reward, selected, Line("A", 5m, 3m), Line("B", 2m, 2m), Line("X", 1m, cat: "C2")));

        Assert.Equal(expectedAmount, result.DiscountAmount);
        Assert.Equal(expectedProduct, Assert.Single(result.LineItemAdjustments).ProductId);
    }

    [Theory]
    [InlineData(3, 4, 4)]      // 7 units, buy 2 get 1: two complete groups, two free units at 2.00
    [InlineData(1, 6.5, 2)]    // 7.5 units floor to 7; discount capped at the cheapest line's 2.00
    public void BuyXGetY_GivesFreeUnitsPerCompleteGroup_OnTheCheapestLine(double cheapQty, double otherQty, int expected)
    {
        var reward = Reward("BuyXGetYPoints").WithBuyXGetY(2, 1);
        // Buy 2 get 1 forms groups of 3 units counted across all lines. The free units are priced
        // at the cheapest line, B at 2.00, and booked as a single adjustment on that line.
        var result = new BuyXGetYPointsStrategy().Apply(Context(reward, null, Line("A", 5m, (decimal)otherQty), Line("B", 2m, (decimal)cheapQty)));

        Assert.Equal(expected, result.DiscountAmount);
        Assert.Equal("B", Assert.Single(result.LineItemAdjustments).ProductId);
    }

    [Fact]
    public void StrategyValidate_ReportsMissingConfigurationAndBaskets()
    {
        var line = Line("A", 5m, 2m);
        // Every check runs with line A (two units at 5.00) ahead of any extra lines, so a failure
        // comes from the reward's setup or the extra lines, not from an empty basket.
        bool Ok(IRedemptionStrategy s, Reward r, params TransactionLineItem[] extra) => s.Validate(Context(r, null, extra.Prepend(line).ToArray())).IsValid;

        // The first, third, fourth and seventh cases lack the strategy's configuration: no
        // percent, no dollar value, no reward products, no buy and get counts. The others fail on
        // the basket: no product Z, a cashier pick of Z that is absent, or no line in C9.
        Assert.False(Ok(new PercentageDiscountStrategy(), Reward("PercentageDiscount")));
        Assert.False(Ok(new PercentageDiscountStrategy(), Percent10.WithEligibleProducts("Z")));
        Assert.False(Ok(new FixedDollarDiscountStrategy(), Reward("FixedDollarDiscount")));
        Assert.False(Ok(new FreeItemStrategy(), Reward("FreeItem")));
        Assert.False(new FreeItemFromCategoryStrategy().Validate(Context(Reward("FreeItemFromCategory").WithEligibleCategories("C1"), "Z", line)).IsValid);
        Assert.False(Ok(new FreeItemFromCategoryStrategy(), Reward("FreeItemFromCategory").WithEligibleCategories("C9")));
        Assert.False(Ok(new BuyXGetYPointsStrategy(), Reward("BuyXGetYPoints")));
        // A's two units plus B's one reach the 3 units that one buy 2 get 1 group needs.
        Assert.True(Ok(new BuyXGetYPointsStrategy(), Reward("BuyXGetYPoints").WithBuyXGetY(2, 1), Line("B", 1m)));
    }

    [Fact]
    public void Registry_ResolvesByExactType_AndRejectsDuplicates()
    {
        var registry = RedemptionStrategyRegistry.CreateDefault();
        Assert.IsType<FreeItemFromCategoryStrategy>(registry.Resolve("FreeItemFromCategory"));

        // CreateDefault already holds a FreeItemStrategy, so registering another for the same type
        // throws; lookups match the type name exactly, so the lower-case name is not found.
        Assert.Throws<InvalidOperationException>(() => registry.Register(new FreeItemStrategy()));
        Assert.Throws<KeyNotFoundException>(() => registry.Resolve("percentagediscount"));
    }

    /// <summary>
    /// Baseline ten percent reward that the pipeline tests change one setting at a time.
    /// </summary>
    private static readonly Reward Percent10 = Reward("PercentageDiscount").WithPercentValue(10m);

    /// <summary>
    /// The defaults describe a member who can afford the reward, has no recorded uses and has no
    /// other rewards applied, with a basket of one 20.00 line. An empty params array means no lines
    /// were given, so that default basket is used.
    /// </summary>
    private static ValidationResult Validate(Reward reward, int points = 100, int perMember = 0, int global = 0, int perDay = 0,
        Reward[]? applied = null, params TransactionLineItem[] lines) =>
        new RedemptionValidationPipeline(RedemptionStrategyRegistry.CreateDefault()).Validate(new RedemptionValidationContext(
            Context(reward, null, lines.Length > 0 ? lines : new[] { Line("A", 20m) }), Now, points, "T1", perMember, global, perDay, applied));

    [Fact]
    public void Pipeline_PassesAValidRedemption_AndReportsOnlyTheFirstFailure()
    {
        Assert.True(Validate(Percent10).IsValid);

        // Both the disabled reward and the zero balance would fail, but only the inactive reason
        // comes back, so the active check runs before the balance check.
        var result = Validate(Percent10.Disable(), points: 0);
        Assert.Contains("not currently active", result.Reason);
    }

    [Fact]
    public void Pipeline_ChecksBalanceActiveWindowMinimumPurchaseAndEligibility()
    {
        Assert.Contains("requires 100", Validate(Percent10, points: 99).Reason);
        // A window starting tomorrow fails, while one ending exactly at the current time still
        // passes, so the end is inclusive; an expiry one tick in the past fails.
        Assert.False(Validate(Percent10.WithActiveWindow(Now.AddDays(1), null)).IsValid);
        Assert.True(Validate(Percent10.WithActiveWindow(null, Now)).IsValid);
        Assert.False(Validate(Percent10.WithExpirationDate(Now.AddTicks(-1))).IsValid);
        // Minimum purchase is compared with the full subtotal, eligible or not.
        Assert.False(Validate(Percent10.WithMinimumPurchaseAmount(25m)).IsValid);
        // The 25.00 minimum is met by A's 20.00 plus B's 5.00, even though only A is eligible.
        Assert.True(Validate(Percent10.WithMinimumPurchaseAmount(25m).WithEligibleProducts("A"), lines: new[] { Line("A", 20m), Line("B", 5m) }).IsValid);
        Assert.Contains("no items eligible", Validate(Percent10.WithEligibleProducts("Z")).Reason);
        // FreeItem skips the eligibility filter.
        Assert.True(Validate(Reward("FreeItem").WithRewardProducts("A").WithEligibleProducts("Z")).IsValid);
    }

    [Theory]
    [InlineData(2, 0, 0, "Member has already used")]
    [InlineData(1, 5, 0, "overall limit")]
    [InlineData(1, 4, 3, "daily limit")]
    [InlineData(1, 4, 2, null)]
    public void Pipeline_EnforcesUsageLimits(int perMember, int global, int perDay, string? reason)
    {
        // The limits are 2 per member, 5 overall and 3 per day. Each failing row sets one count
        // equal to its limit, so reaching a limit already blocks, and the passing row sits one
        // below every limit.
        var reward = Percent10.WithUsageLimits(perMember: 2, global: 5, perDay: 3);
        var result = Validate(reward, perMember: perMember, global: global, perDay: perDay);

        Assert.Equal(reason is null, result.IsValid);
        if (reason is not null) Assert.Contains(reason, result.Reason);
    }

    [Fact]
    public void Pipeline_EnforcesStackingAndDuplicateRules()
    {
        var stackable = Percent10.WithStacking(true);
        var other = Reward("FixedDollarDiscount").WithDollarValue(1m);

        // A non-stackable reward is refused next to any applied reward, and a stackable one is
        // refused next to a non-stackable one. Two stackable rewards clash only when they share a
        // stacking group, and the same reward cannot be applied twice.
        Assert.Contains("cannot be combined", Validate(Percent10, applied: new[] { other.WithStacking(true) }).Reason);
        Assert.Contains("non-stackable reward is already", Validate(stackable, applied: new[] { other }).Reason);
        Assert.Contains("'G' stacking group", Validate(Percent10.WithStacking(true, "G"), applied: new[] { other.WithStacking(true, "G") }).Reason);
        Assert.True(Validate(Percent10.WithStacking(true, "G"), applied: new[] { other.WithStacking(true, "H") }).IsValid);
        Assert.Contains("already been redeemed", Validate(stackable, applied: new[] { stackable }).Reason);
    }

    [Fact]
    public void Pipeline_RunsTheStrategyCheckLast_AndThrowsForAnUnknownType()
    {
        // The configured reward passes every earlier check, but the default basket holds one unit
        // where buy 2 get 1 needs 3, so the strategy's own check supplies the reason.
        var result = Validate(Reward("BuyXGetYPoints").WithBuyXGetY(2, 1));
        Assert.Contains("needs at least 3", result.Reason);

        // The registry lookup for an unregistered type throws out of the pipeline instead of
        // producing an invalid result.
        Assert.Throws<KeyNotFoundException>(() => Validate(Reward("Mystery")));
    }
}
