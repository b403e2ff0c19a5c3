/*
 * Tests the under-cost sale rule in two layers: UnderCostProtectionPipeline validation by sale
 * mode, store scope, enabled state and required reason, and the rule's own cost floor, margin
 * floor and role checks.
 */
using Dormetor.Domain;
using Xunit;

namespace Dormetor.Tests.Domain;

public class UnderCostTests
{
    /// <summary>
    /// The default price of 8m is below the 10m passed beside it, so each call is an under-cost
    /// sale unless a test raises the price. The store is always S1.
    /// </summary>
    private static ValidationResult Validate(UnderCostRule rule, decimal price = 8m, bool permission = false, bool manager = false, string? reason = null) =>
        new UnderCostProtectionPipeline().Validate(new UnderCostOverrideContext(rule, "S1", price, 10m, permission, manager, reason));

    [Fact]
    public void Pipeline_LetsAManagerAuthorizedUnderCostSaleThroughWithAReason()
    {
        var rule = UnderCostRule.Create(UnderCostSaleMode.ManagersOnly).WithRequireOverrideReason(true);

        // This passes only because both the manager flag and a non-blank reason are supplied.
        Assert.True(Validate(rule, manager: true, reason: "clearance").IsValid);
    }

    [Theory]
    [InlineData(UnderCostSaleMode.NeverAllow, true, true, "never allowed")]
    [InlineData(UnderCostSaleMode.ManagersOnly, true, false, "manager override")]
    [InlineData(UnderCostSaleMode.PermissionBased, false, true, "override permission")]
    [InlineData(UnderCostSaleMode.PermissionBased, true, false, null)]
    [InlineData((UnderCostSaleMode)9, true, true, "Unknown")]
    public void Pipeline_GatesUnderCostSalesByMode(UnderCostSaleMode mode, bool permission, bool manager, string? reason)
    {
        // A null expected reason means the sale should pass. Only PermissionBased with permission
        // passes. NeverAllow rejects even with both flags, and the undefined mode value 9 is
        // rejected as Unknown.
        var result = Validate(UnderCostRule.Create(mode), permission: permission, manager: manager);

        Assert.Equal(reason is null, result.IsValid);
        if (reason is not null) Assert.Contains(reason, result.Reason);
    }

    [Fact]
    public void Pipeline_PassesSalesTheRuleDoesNotCover()
    {
        // The first three cases fall outside the rule: a price of 10m equals the cost, the rule is
        // disabled, or its scope names only S2. Adding S1 to the scope brings the S1 sale back
        // under NeverAllow.
        var never = UnderCostRule.Create(UnderCostSaleMode.NeverAllow);
        Assert.True(Validate(never, price: 10m).IsValid);
        Assert.True(Validate(never.Disable()).IsValid);
        Assert.True(Validate(never.WithStoreScope("S2")).IsValid);
        Assert.False(Validate(never.WithStoreScope("S2", "S1")).IsValid);
    }

    [Fact]
    public void Pipeline_RequiresAReasonOnlyAfterTheModeAllowsTheSale()
    {
        var rule = UnderCostRule.Create(UnderCostSaleMode.PermissionBased).WithRequireOverrideReason(true);

        // A whitespace-only reason counts as missing. That message appears only after permission
        // has passed the mode check; without permission, the mode failure is reported instead.
        Assert.Contains("reason is required", Validate(rule, permission: true, reason: "  ").Reason);
        Assert.Contains("override permission", Validate(rule, reason: null).Reason);
    }

    /// <summary>
    /// Worked floors at a cost of 10: a price of 10.49 leaves a 0.49 margin, which is under the
    /// 0.50 minimum, while 10.50 meets it exactly. A price of 12.49 gives 2.49 / 12.49, about
    /// 19.9%, which is under the 20% floor.
    /// </summary>
    [Theory]
    [InlineData(9.99, null, null, true)]
    [InlineData(10, null, null, false)]   // at cost passes
    [InlineData(10.49, 0.50, null, true)]
    [InlineData(10.50, 0.50, null, false)]
    [InlineData(12.50, null, 20.0, false)] // margin on price: 2.50 / 12.50 = 20%
    [InlineData(12.49, null, 20.0, true)]
    [InlineData(0, null, 5.0, true)]      // a zero price with zero cost counts as 0%
    public void IsUnderCost_ChecksCostAndMarginFloors(double price, double? minAmount, double? minPercent, bool underCost)
    {
        var rule = UnderCostRule.Create(UnderCostSaleMode.NeverAllow);
        if (minAmount is { } a) rule = rule.WithMinimumMarginAmount((decimal)a);
        if (minPercent is { } p) rule = rule.WithMinimumMarginPercent((decimal)p);

        Assert.Equal(underCost, rule.IsUnderCost((decimal)price, price == 0 ? 0m : 10m));
    }

    [Theory]
    [InlineData("Supervisor ", true)]
    [InlineData("clerk", false)]
    [InlineData(" ", false)]
    public void IsRoleAuthorized_MatchesTrimmedCaseInsensitiveRoles(string role, bool authorized)
    {
        // Roles match after trimming and ignoring case, so "Supervisor " matches " supervisor". A
        // blank role matches nothing, and an empty list authorizes no role.
        Assert.Equal(authorized, UnderCostRule.IsRoleAuthorized(role, new[] { " supervisor" }));
        Assert.False(UnderCostRule.IsRoleAuthorized(role, Array.Empty<string>()));
    }
}
