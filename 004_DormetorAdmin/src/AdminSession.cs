using System.Collections.Generic;
using System.Windows;
using Dormetor.Domain;

namespace Dormetor.Admin;

/// <summary>
/// Holds who's actually signed in for this desktop admin session. Every screen that needs to know
/// "who is making this change" or "what can this person do" reads from here instead of taking its
/// own guess.
/// </summary>
public static class AdminSession
{
    /// <summary>0 until a successful cashier login in this session.</summary>
    public static int CashierId { get; private set; }

    /// <summary>
    /// Reset to empty by Clear so a name never outlives its session.
    /// </summary>
    public static string CashierName { get; private set; } = string.Empty;
    public static bool IsFullAdmin { get; private set; }
    /// <summary>
    /// Starts empty, so before Begin every feature resolves to None unless IsFullAdmin is set.
    /// </summary>
    private static IReadOnlyDictionary<FeatureKey, PermissionLevel> _featurePermissions = new Dictionary<FeatureKey, PermissionLevel>();

    /// <summary>
    /// Replaces the whole session state at once; the dictionary is held as given, not copied, so
    /// later changes to it show through here.
    /// </summary>
    public static void Begin(int cashierId, string cashierName, AdminPermissionSet permissionSet)
    {
        CashierId = cashierId;
        CashierName = cashierName;
        IsFullAdmin = permissionSet.IsFullAdmin;
        // Not consulted while IsFullAdmin is true, since GetPermission short-circuits to Full.
        _featurePermissions = permissionSet.FeaturePermissions;
    }

    /// <summary>
    /// Returns every member to the same state as before the first login, so any check after
    /// sign-out denies access.
    /// </summary>
    public static void Clear()
    {
        CashierId = 0;
        CashierName = string.Empty;
        IsFullAdmin = false;
        _featurePermissions = new Dictionary<FeatureKey, PermissionLevel>();
    }

    /// <summary>The resolved permission for one feature. Full Admin resolves to Full on every
    /// feature, without consulting the grid at all.</summary>
    public static PermissionLevel GetPermission(FeatureKey feature) =>
        IsFullAdmin ? PermissionLevel.Full
        : _featurePermissions.TryGetValue(feature, out PermissionLevel level) ? level
        : PermissionLevel.None;

    /// <summary>True for either a View or a Full grant -- i.e. this feature should appear/open at all.</summary>
    public static bool HasAccess(FeatureKey feature) => GetPermission(feature) != PermissionLevel.None;

    /// <summary>True only for a Full grant -- i.e. this user is allowed to create/edit/save/delete
    /// inside this feature.</summary>
    public static bool HasFull(FeatureKey feature) => GetPermission(feature) == PermissionLevel.Full;

    /// <summary>Shows a "not allowed" message and returns false if this user can't write to this
    /// feature, so a view can early-return instead of repeating the check inline in every handler.</summary>
    public static bool RequireFull(FeatureKey feature)
    {
        // Uses the resolved level, so a Full Admin passes for every feature even with an empty
        // grid.
        if (HasFull(feature)) return true;
        MessageBox.Show(
            "You don't have permission to make changes here. Ask a Full Admin to grant Full access for this area.",
            "DORMETOR Admin", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>Shows a "not allowed" message and returns false unless this is a Full Admin session.
    /// Used for operations that stay Full-Admin-only regardless of any per-feature grid, such as
    /// Access Control itself.</summary>
    public static bool RequireFullAdmin()
    {
        // Reads only the role flag; a Full grant on every feature still does not pass this check.
        if (IsFullAdmin) return true;
        MessageBox.Show("Only a Full Admin can do this.", "DORMETOR Admin", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }
}
