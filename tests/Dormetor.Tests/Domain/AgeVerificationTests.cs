/*
 * Checks age arithmetic, the per-transaction age gate and how age rules pick the basket lines they
 * apply to. AgeGateSession keeps a passed date of birth and manual confirmations until Reset, and
 * Evaluate compares them with the minimum age a sale needs. AgeRestrictionRule starts global, and
 * WithScope narrows it to a comma-separated list of item, department or category ids.
 */
using Dormetor.Domain;
using Xunit;

namespace Dormetor.Tests.Domain;

public class AgeVerificationTests
{
    private static readonly DateTimeOffset Now = new(2025, 6, 15, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// As-of strings get a Z so they parse as UTC; on 27 February at 23:00 a leap-day birthday has
    /// not yet come round, so the age is still 20.
    /// </summary>
    [Theory]
    [InlineData("2004-06-16", "2025-06-15T10:00", 20)]   // birthday tomorrow
    [InlineData("2004-06-15", "2025-06-15T00:00", 21)]   // birthday today
    [InlineData("2004-02-29", "2025-02-27T23:00", 20)]
    [InlineData("2004-02-29", "2025-02-28T00:00", 21)]   // a leap-day birthday counts from 28 February
    public void ComputeAge_CountsWholeYearsToAsOf(string dob, string asOf, int expected) =>
        Assert.Equal(expected, AgeVerification.ComputeAge(DateTime.Parse(dob), DateTimeOffset.Parse(asOf + "Z")));

    [Fact]
    public void AgeGateSession_RemembersProofForTheTransaction()
    {
        var session = new AgeGateSession();
        // A minimum age of 0 needs no proof; 18 with nothing on file prompts.
        Assert.Equal(AgeGateDecision.Covered, session.Evaluate(0, Now));
        Assert.Equal(AgeGateDecision.NeedsPrompt, session.Evaluate(18, Now));

        // Twenty on the test date: this covers an 18 rule but not a 21 rule, which reports
        // SavedDobTooYoung instead of prompting again.
        session.RecordDobPass(new DateTime(2005, 1, 1));   // 20 years old
        Assert.Equal(AgeGateDecision.Covered, session.Evaluate(18, Now));
        Assert.Equal(AgeGateDecision.SavedDobTooYoung, session.Evaluate(21, Now));

        // Confirming 18 after 21 does not lower the proof: the 21 rule is still covered.
        session.RecordManualConfirmation(21);
        session.RecordManualConfirmation(18);
        Assert.Equal(AgeGateDecision.Covered, session.Evaluate(21, Now));

        session.Reset();
        Assert.Equal(AgeGateDecision.NeedsPrompt, session.Evaluate(18, Now));
    }

    [Theory]
    [InlineData(AgeRestrictionScopeType.Item, "A1, B2", "B2", true)]
    [InlineData(AgeRestrictionScopeType.Item, "A1,B2", "b2", false)]    // exact, case-sensitive
    [InlineData(AgeRestrictionScopeType.Department, "D1", "D1", true)]
    [InlineData(AgeRestrictionScopeType.Category, "C1 ,C2", "C1", true)]
    public void AgeRestrictionRule_MatchesLinesAgainstItsScopeList(AgeRestrictionScopeType scope, string scopeId, string lineId, bool applies)
    {
        // Scope ids are split on commas and trimmed, so "A1, B2" matches B2 and "C1 ,C2" matches
        // C1; b2 against B2 fails because matching is case-sensitive.
        var rule = AgeRestrictionRule.Create("Tobacco", 21).WithScope(scope, scopeId);
        // Only the id for the rule's scope takes the test value; the other ids get placeholders
        // the rule never names.
        var line = new TransactionLineItem(
            scope == AgeRestrictionScopeType.Item ? lineId : "P0",
            scope == AgeRestrictionScopeType.Department ? lineId : "D0",
            scope == AgeRestrictionScopeType.Category ? lineId : "C0",
            5m, 1m);

        Assert.Equal(applies, rule.AppliesToLineItem(line));
    }

    [Fact]
    public void AgeRestrictionRule_DefaultsToGlobal_AndNeverMatchesAMissingId()
    {
        // A line with null department and category still matches a global rule but not a
        // department-scoped one.
        var line = new TransactionLineItem("P1", null!, null!, 5m, 1m);
        Assert.True(AgeRestrictionRule.Create("All", 18).AppliesToLineItem(line));
        Assert.False(AgeRestrictionRule.Create("Dept", 18).WithScope(AgeRestrictionScopeType.Department, "D1").AppliesToLineItem(line));

        // A minimum age of 0 is out of range, and a blank scope id is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => AgeRestrictionRule.Create("Bad", 0));
        Assert.Throws<ArgumentException>(() => AgeRestrictionRule.Create("Bad", 18).WithScope(AgeRestrictionScopeType.Item, " "));
    }
}
