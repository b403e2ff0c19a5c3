/*
 * Checks AdminSession's static state after Begin and Clear. A feature resolves to the level it was
 * granted: View gives access but not Full, and a feature absent from the map resolves to None. The
 * full-admin flag gives Full on every FeatureKey, even one the map sets to None. Clear sets
 * CashierId back to 0, drops the flag and removes all access. Each test calls Begin first, so
 * neither depends on what the other left in the shared static state.
 */
using Dormetor.Admin;
using Dormetor.Domain;
using Xunit;

namespace Dormetor.Tests.Admin;

public class AdminSessionTests
{
    [Fact]
    public void GrantedFeatures_ResolveToTheirLevel_AndTheRestToNone()
    {
        AdminSession.Begin(7, "Pat", new AdminPermissionSet(false, new Dictionary<FeatureKey, PermissionLevel>
        {
            [FeatureKey.Rewards] = PermissionLevel.View,
            [FeatureKey.EarnRules] = PermissionLevel.Full,
        }));

        Assert.True(AdminSession.HasAccess(FeatureKey.Rewards));
        Assert.False(AdminSession.HasFull(FeatureKey.Rewards));
        Assert.True(AdminSession.HasFull(FeatureKey.EarnRules));
        Assert.False(AdminSession.HasAccess(FeatureKey.Members));
        Assert.Equal(PermissionLevel.None, AdminSession.GetPermission(FeatureKey.AuditLog));
    }

    [Fact]
    public void FullAdmin_HasFullOnEveryFeature_UntilClear()
    {
        // ScanData is mapped to None on purpose, to show the true flag outranks the map.
        AdminSession.Begin(1, "Admin", new AdminPermissionSet(true, new Dictionary<FeatureKey, PermissionLevel>
        {
            [FeatureKey.ScanData] = PermissionLevel.None,
        }));

        Assert.All(Enum.GetValues<FeatureKey>(), f => Assert.True(AdminSession.HasFull(f)));

        AdminSession.Clear();

        Assert.Equal(0, AdminSession.CashierId);
        Assert.False(AdminSession.IsFullAdmin);
        // Every FeatureKey is checked, so no feature keeps access after Clear.
        Assert.All(Enum.GetValues<FeatureKey>(), f => Assert.False(AdminSession.HasAccess(f)));
    }
}
