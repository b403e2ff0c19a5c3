/*
 * Works out what an admin cashier may do from the role names they hold. Resolve checks the
 * role-access rows for a full-admin grant and otherwise builds a per-feature map from the role
 * feature rows. AdminPermissionSet then answers lookups, treating a full admin as Full on every
 * feature and any unknown feature as None.
 */
namespace Dormetor.Domain;

public sealed class AdminRoleAccessRecord
{
    public string RoleName { get; }
    public bool IsFullAdmin { get; }

    public AdminRoleAccessRecord(string roleName, bool isFullAdmin)
    {
        RoleName = roleName;
        IsFullAdmin = isFullAdmin;
    }
}

public sealed class AdminRoleFeaturePermissionRecord
{
    public string RoleName { get; }
    public FeatureKey FeatureKey { get; }
    public PermissionLevel Level { get; }

    public AdminRoleFeaturePermissionRecord(string roleName, FeatureKey featureKey, PermissionLevel level)
    {
        RoleName = roleName;
        FeatureKey = featureKey;
        Level = level;
    }
}

public sealed class AdminPermissionSet
{
    public bool IsFullAdmin { get; }
    public IReadOnlyDictionary<FeatureKey, PermissionLevel> FeaturePermissions { get; }

    public AdminPermissionSet(bool isFullAdmin, IReadOnlyDictionary<FeatureKey, PermissionLevel> featurePermissions)
    {
        IsFullAdmin = isFullAdmin;
        FeaturePermissions = featurePermissions;
    }

    public static AdminPermissionSet FullAdmin() => new(true, EmptyPermissions());

    public PermissionLevel GetPermission(FeatureKey feature) =>
        IsFullAdmin
            ? PermissionLevel.Full
            : FeaturePermissions.TryGetValue(feature, out var level)
                ? level
                : PermissionLevel.None;

    private static IReadOnlyDictionary<FeatureKey, PermissionLevel> EmptyPermissions() =>
        new Dictionary<FeatureKey, PermissionLevel>();
}

public static class AdminPermissionResolver
{
    public static AdminPermissionSet Resolve(
        IReadOnlyList<string> cashierRoleNames,
        IReadOnlyList<AdminRoleAccessRecord> roleAccessRows,
        IReadOnlyList<AdminRoleFeaturePermissionRecord> featurePermissionRows)
    {
        // When no role-access rows are configured at all, everyone is a full admin. When rows
        // exist but the cashier holds no roles, every feature resolves to None.
        if (roleAccessRows.Count == 0)
        {
            return AdminPermissionSet.FullAdmin();
        }

        if (roleAccessRows.Any(r =>
                r.IsFullAdmin && cashierRoleNames.Any(role =>
                    string.Equals(role, r.RoleName, StringComparison.OrdinalIgnoreCase))))
        {
            return AdminPermissionSet.FullAdmin();
        }

        var featurePermissions = new Dictionary<FeatureKey, PermissionLevel>();
        // Every FeatureKey value gets an entry. For each of the cashier's roles, only the first
        // matching row counts, with role names compared case-insensitively. The highest level wins
        // by PermissionLevel's numeric order, so one role at None and another at Full gives Full.
        foreach (FeatureKey feature in Enum.GetValues(typeof(FeatureKey)))
        {
            var resolved = PermissionLevel.None;
            foreach (var roleName in cashierRoleNames)
            {
                var match = featurePermissionRows.FirstOrDefault(p =>
                    p.FeatureKey == feature &&
                    string.Equals(p.RoleName, roleName, StringComparison.OrdinalIgnoreCase));
                if (match is not null && match.Level > resolved)
                {
                    resolved = match.Level;
                }
            }
            featurePermissions[feature] = resolved;
        }

        return new AdminPermissionSet(false, featurePermissions);
    }
}
