/*
 * Covers the admin login rules: salted password hashing that stores its iteration count, a
 * failed-attempt lockout and the merging of role permissions. A hash record carries its own salt
 * and iterations, and Verify checks against them. RecordFailure and RecordSuccess return the new
 * failure count and lock time, and IsLockedOut compares that time with now.
 * AdminPermissionResolver matches role names regardless of case and keeps the highest level per
 * feature.
 */
using Dormetor.Domain;
using Xunit;

namespace Dormetor.Tests.Domain;

public class AdminSecurityTests
{
    [Fact]
    public void PasswordHasher_VerifiesOnlyTheSamePassword_WithTheStoredIterations()
    {
        var stored = AdminPasswordHasher.Hash("s3cret!");

        Assert.True(AdminPasswordHasher.Verify("s3cret!", stored));
        Assert.False(AdminPasswordHasher.Verify("S3cret!", stored));
        Assert.False(AdminPasswordHasher.Verify("", stored));
        // The same hash and salt with a different iteration count fail, so Verify must use the
        // stored count.
        Assert.False(AdminPasswordHasher.Verify("s3cret!", new AdminPasswordHash(stored.Hash, stored.Salt, 1000)));
        // A fresh salt on each call makes two hashes of one password differ.
        Assert.NotEqual(stored.Salt, AdminPasswordHasher.Hash("s3cret!").Salt);
        Assert.Throws<ArgumentException>(() => AdminPasswordHasher.Hash(""));
    }

    private static readonly DateTime Now = new(2025, 6, 15, 10, 0, 0);

    [Theory]
    [InlineData(3, false)]
    [InlineData(4, true)]    // the fifth failure locks
    [InlineData(9, true)]    // later failures push the lock out from now
    public void RecordFailure_LocksFromTheFifthFailureFor15Minutes(int priorFailures, bool locked)
    {
        // With 4 prior failures the count reaches 5 and locks until 10:15; with 9 prior it reaches
        // 10 and again locks 15 minutes from now.
        var state = AdminLockoutPolicy.RecordFailure(priorFailures, Now);

        Assert.Equal(priorFailures + 1, state.FailedAttempts);
        Assert.Equal(locked ? Now.AddMinutes(15) : (DateTime?)null, state.LockedUntil);
    }

    [Fact]
    public void IsLockedOut_EndsExactlyAtLockedUntil_AndSuccessResets()
    {
        // Locked only while LockedUntil is strictly after now; a lock time equal to now is already
        // over.
        Assert.True(AdminLockoutPolicy.IsLockedOut(Now.AddTicks(1), Now));
        Assert.False(AdminLockoutPolicy.IsLockedOut(Now, Now));
        Assert.False(AdminLockoutPolicy.IsLockedOut(null, Now));

        var reset = AdminLockoutPolicy.RecordSuccess();
        Assert.Equal((0, (DateTime?)null), (reset.FailedAttempts, reset.LockedUntil));
    }

    private static readonly AdminRoleAccessRecord[] Access = { new("Owner", true), new("Clerk", false), new("Lead", false) };

    private static readonly AdminRoleFeaturePermissionRecord[] Features =
    {
        new("Clerk", FeatureKey.Rewards, PermissionLevel.View),
        new("Clerk", FeatureKey.Members, PermissionLevel.View),
        new("Clerk", FeatureKey.Members, PermissionLevel.Full),   // only the first row per role and feature counts
        new("Lead", FeatureKey.Rewards, PermissionLevel.Full),
    };

    [Fact]
    public void PermissionResolver_KeepsTheHighestGrantAcrossRoles()
    {
        // Clerk grants Rewards View and Lead Rewards Full, so Rewards resolves to Full; Members
        // stays View because Clerk's later Full row is ignored; ScanData, granted by neither role,
        // is None.
        var set = AdminPermissionResolver.Resolve(new[] { "clerk", "LEAD" }, Access, Features);

        Assert.False(set.IsFullAdmin);
        Assert.Equal(PermissionLevel.Full, set.GetPermission(FeatureKey.Rewards));
        Assert.Equal(PermissionLevel.View, set.GetPermission(FeatureKey.Members));
        Assert.Equal(PermissionLevel.None, set.GetPermission(FeatureKey.ScanData));
    }

    [Fact]
    public void PermissionResolver_GrantsFullAdmin_ToAFullAdminRoleOrWhenNothingIsConfigured()
    {
        Assert.True(AdminPermissionResolver.Resolve(new[] { "Clerk", "owner" }, Access, Features).IsFullAdmin);
        // With no role access records configured, even a Clerk resolves to full admin, shown by
        // Full on AuditLog.
        var open = AdminPermissionResolver.Resolve(new[] { "Clerk" }, Array.Empty<AdminRoleAccessRecord>(), Features);
        Assert.Equal(PermissionLevel.Full, open.GetPermission(FeatureKey.AuditLog));
    }
}
