namespace Dormetor.Domain;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Result of a points-earning calculation: the total points to award and, when the
/// base rule sets <see cref="EarnRule.ExpirationMonths"/>, the instant those points
/// expire. A null <see cref="ExpiresAt"/> means no expiration was set.
/// </summary>
public sealed record PointsEarningResult(
    int TotalPoints,
    DateTimeOffset? ExpiresAt);

/// <summary>
/// Stateless; points come from the first active base rule plus any bonus rules that apply to each
/// line.
/// </summary>
public static class PointsEarningCalculator
{
    /// <summary>
    /// Calculates the points earned for a transaction.
    /// </summary>
    /// <remarks>
    /// Model:
    ///
    ///   1. The first active <see cref="EarnRuleType.BaseRate"/> rule's
    ///      <see cref="EarnRule.DollarsPerPoint"/> drives the conversion: no base
    ///      rule, or its <c>DollarsPerPoint</c> unset/zero → <c>TotalPoints = 0,
    ///      ExpiresAt = null</c>.
    ///   2. Per line, base points are <c>ExtendedPrice / DollarsPerPoint</c>.
    ///   3. Active bonus rules that apply to a line (per
    ///      <c>EarnRule.AppliesToLineItem</c>) adjust that line: multipliers
    ///      compound (multiplied together), and flat points per unit add
    ///      <c>FlatPointsPerUnit × Quantity</c> each.
    ///   4. Line totals accumulate without rounding until one final
    ///      <c>Math.Round(…, MidpointRounding.AwayFromZero)</c>.
    /// </remarks>
    public static PointsEarningResult Calculate(TransactionSnapshot snapshot, IReadOnlyList<EarnRule> activeRules, DateTimeOffset asOf)
    {
        // Only the first qualifying base rule counts; any later base rules are ignored, so list
        // order matters.
        var baseRule = activeRules.FirstOrDefault(r => r.RuleType == EarnRuleType.BaseRate && r.IsActiveAsOf(asOf) && IsWithinTimeWindow(r, asOf));
        // Without a positive rate there is no conversion, so zero points and no expiry are
        // returned.
        if (baseRule is null || baseRule.DollarsPerPoint is not > 0m)
        {
            return new PointsEarningResult(0, null);
        }

        var bonusRules = activeRules.Where(r => r.RuleType == EarnRuleType.Bonus && r.IsActiveAsOf(asOf) && IsWithinTimeWindow(r, asOf)).ToList();

        var totalUnrounded = 0m;
        foreach (var line in snapshot.LineItems)
        {
            var lineMatchingRules = bonusRules.Where(r => r.AppliesToLineItem(line)).ToList();

            // Multipliers compound, e.g. 2 and 1.5 on one line give 3.
            var multiplier = lineMatchingRules
                .Where(r => r.BonusType == EarnBonusType.Multiplier && r.BonusMultiplier is > 0m)
                .Aggregate(1m, (acc, r) => acc * r.BonusMultiplier!.Value);

            // Flat bonus scales with quantity, e.g. 5 points per unit times quantity 3 adds 15.
            var flatBonus = lineMatchingRules
                .Where(r => r.BonusType == EarnBonusType.FlatPointsPerUnit && r.FlatPointsPerUnit is > 0)
                .Sum(r => r.FlatPointsPerUnit!.Value * line.Quantity);

            // With 1.00 dollars per point, a 12.50 line at multiplier 2 plus 15 flat points adds
            // 40.
            totalUnrounded += (line.ExtendedPrice / baseRule.DollarsPerPoint!.Value) * multiplier + flatBonus;
        }

        // Rounding once at the end keeps per-line fractions from accumulating error; 0.5 rounds up
        // to 1.
        var totalPoints = (int)Math.Round(totalUnrounded, MidpointRounding.AwayFromZero);
        // Expiry is measured from asOf and comes only from the base rule, not from bonus rules.
        var expiresAt = baseRule.ExpirationMonths is { } months
            ? (DateTimeOffset?)asOf.AddMonths(months)
            : null;

        return new PointsEarningResult(totalPoints, expiresAt);
    }

    // A rule with no time window always applies; date ranges are checked by
    // EarnRule.IsActiveAsOf; recurring windows must match the weekday and time of day.
    private static bool IsWithinTimeWindow(EarnRule rule, DateTimeOffset asOf) => rule.TimeWindowType switch
    {
        null => true,
        EarnTimeWindowType.Always => true,
        EarnTimeWindowType.DateRange => true,
        EarnTimeWindowType.RecurringWeekly =>
            asOf.DayOfWeek == rule.RecurringDayOfWeek
            && asOf.TimeOfDay >= rule.RecurringStartTime
            && asOf.TimeOfDay <= rule.RecurringEndTime,
        _ => false,
    };
}
