/*
 * Checks PointsEarningCalculator, which totals a basket's points from a base-rate rule plus the
 * bonus rules active at the given time. The first enabled base rule sets dollars per point and the
 * expiry; without one nothing is earned. Each bonus either multiplies a line's base points or adds
 * flat points per unit, only on lines within its scope, weekly window and date range. Line points
 * are summed as decimals and rounded once at the end. Rules are built with With calls, each
 * validating its own input.
 */
using Dormetor.Domain;
using Xunit;

namespace Dormetor.Tests.Domain;

public class PointsEarningTests
{
    // A Wednesday at noon.
    private static readonly DateTimeOffset Now = new(2025, 6, 4, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Department and category can be passed as null through the null-forgiving operator, to test
    /// lines that lack them.
    /// </summary>
    private static TransactionLineItem Line(decimal unitPrice, decimal qty = 1m, string? dept = "D1", string? cat = "C1") =>
        new("P1", dept!, cat!, unitPrice, qty);

    private static EarnRule BaseRate(decimal dollarsPerPoint = 1m) =>
        EarnRule.Create("Base", EarnRuleType.BaseRate).WithDollarsPerPoint(dollarsPerPoint);

    private static EarnRule Bonus() => EarnRule.Create("Bonus", EarnRuleType.Bonus);

    private static int Points(TransactionLineItem line, params EarnRule[] rules) =>
        PointsEarningCalculator.Calculate(new TransactionSnapshot(new[] { line }), rules, Now).TotalPoints;

    [Fact]
    public void Calculate_AddsBaseMultiplierAndFlatBonus_AndExpiresFromBaseRule()
    {
        // 12.50 at 1.00 per point, multiplier 2, plus 3 flat per unit x 5 units = 25 + 15.
        var rules = new[] { BaseRate().WithExpirationMonths(12), Bonus().WithMultiplier(2m), Bonus().WithFlatPointsPerUnit(3).WithExpirationMonths(1) };

        var result = PointsEarningCalculator.Calculate(new TransactionSnapshot(new[] { Line(2.50m, 5m) }), rules, Now);

        Assert.Equal(40, result.TotalPoints);
        // The expiry comes from the base rule's 12 months; the flat bonus's one-month setting does
        // not shorten it.
        Assert.Equal(Now.AddMonths(12), result.ExpiresAt);
    }

    [Fact]
    public void Calculate_CompoundsMultipliers_AndRoundsOnceAtTheEnd()
    {
        // Multipliers compound: 10 base points x 2 x 1.5 = 30.
        Assert.Equal(30, Points(Line(10m), BaseRate(), Bonus().WithMultiplier(2m), Bonus().WithMultiplier(1.5m)));

        // Two lines worth 0.25 each: per-line rounding would give 0; the total 0.5 rounds away from zero.
        var snapshot = new TransactionSnapshot(new[] { Line(0.25m), Line(0.25m) });
        Assert.Equal(1, PointsEarningCalculator.Calculate(snapshot, new[] { BaseRate() }, Now).TotalPoints);
    }

    [Fact]
    public void Calculate_WithoutAnActiveBaseRule_GivesNothing_AndOnlyTheFirstBaseRuleCounts()
    {
        // The flat bonus earns nothing because the only base rule is disabled; with no active base
        // rule there are no points and no expiry.
        var none = PointsEarningCalculator.Calculate(new TransactionSnapshot(new[] { Line(10m) }), new[] { Bonus().WithFlatPointsPerUnit(5), BaseRate().Disable() }, Now);
        Assert.Equal(0, none.TotalPoints);
        Assert.Null(none.ExpiresAt);

        // The first base rule, 1.00 per point, wins: 10 points, not the 20 the second rule's 0.50
        // would give.
        Assert.Equal(10, Points(Line(10m), BaseRate(1m), BaseRate(0.5m)));
    }

    [Fact]
    public void SettingOneBonusKind_ClearsTheOther()
    {
        // The later builder call replaces the earlier kind: multiplier 3 then flat 2 gives 10 + 2
        // x 1 = 12, while flat 2 then multiplier 3 gives 10 x 3 = 30.
        Assert.Equal(12, Points(Line(10m), BaseRate(), Bonus().WithMultiplier(3m).WithFlatPointsPerUnit(2)));
        Assert.Equal(30, Points(Line(10m), BaseRate(), Bonus().WithFlatPointsPerUnit(2).WithMultiplier(3m)));
    }

    [Theory]
    [InlineData(EarnScopeType.Global, "X", true)]
    [InlineData(EarnScopeType.Item, "P1", true)]
    [InlineData(EarnScopeType.Item, "P2", false)]
    [InlineData(EarnScopeType.Department, "D1", true)]
    [InlineData(EarnScopeType.Department, "D2", false)]
    [InlineData(EarnScopeType.Category, "C1", true)]
    [InlineData(EarnScopeType.Category, "C2", false)]
    public void BonusApplies_OnlyToLinesInItsScope(EarnScopeType scope, string scopeId, bool applies)
    {
        // An in-scope bonus doubles the 10 base points to 20, and out of scope leaves 10; global
        // scope matches whatever its id.
        Assert.Equal(applies ? 20 : 10, Points(Line(10m), BaseRate(), Bonus().WithMultiplier(2m).WithScope(scope, scopeId)));
    }

    [Fact]
    public void CategoryScope_NeverMatchesALineWithoutACategory()
    {
        // A null category never equals C1, so the line keeps its base 10.
        Assert.Equal(10, Points(Line(10m, dept: null, cat: null), BaseRate(), Bonus().WithMultiplier(2m).WithScope(EarnScopeType.Category, "C1")));
    }

    [Theory]
    [InlineData(DayOfWeek.Wednesday, 9, 12, true)]
    [InlineData(DayOfWeek.Wednesday, 9, 11, false)]   // ends before noon
    [InlineData(DayOfWeek.Wednesday, 12, 13, true)]   // start is inclusive
    [InlineData(DayOfWeek.Thursday, 0, 23, false)]
    public void RecurringWeeklyBonus_AppliesOnlyOnItsDayAndHours(DayOfWeek day, int startHour, int endHour, bool applies)
    {
        // Now is Wednesday 12:00, so the 9-12 window applies, showing the end hour is inclusive as
        // well as the start.
        var bonus = Bonus().WithMultiplier(2m).WithRecurringWeekly(day, TimeSpan.FromHours(startHour), TimeSpan.FromHours(endHour));
        Assert.Equal(applies ? 20 : 10, Points(Line(10m), BaseRate(), bonus));
    }

    [Theory]
    [InlineData(-2, 0, true)]    // ends exactly now: both bounds inclusive
    [InlineData(0, 2, true)]     // starts exactly now
    [InlineData(-2, -1, false)]
    [InlineData(1, 2, false)]
    public void DateRange_GatesTheRule(int startHours, int endHours, bool active)
    {
        var bonus = Bonus().WithMultiplier(2m).WithDateRange(Now.AddHours(startHours), Now.AddHours(endHours));
        Assert.Equal(active ? 20 : 10, Points(Line(10m), BaseRate(), bonus));
    }

    [Fact]
    public void Builders_RejectInvalidSettings()
    {
        // Rejected: zero dollars per point, a multiplier of 1, zero flat points, a blank scope id,
        // and a weekly window or date range whose start equals its end.
        Assert.Throws<ArgumentOutOfRangeException>(() => BaseRate(0m));
        Assert.Throws<ArgumentOutOfRangeException>(() => Bonus().WithMultiplier(1m));
        Assert.Throws<ArgumentOutOfRangeException>(() => Bonus().WithFlatPointsPerUnit(0));
        Assert.Throws<ArgumentException>(() => Bonus().WithScope(EarnScopeType.Item, " "));
        Assert.Throws<ArgumentException>(() => Bonus().WithRecurringWeekly(DayOfWeek.Monday, TimeSpan.FromHours(9), TimeSpan.FromHours(9)));
        Assert.Throws<ArgumentException>(() => Bonus().WithDateRange(Now, Now));
    }
}
