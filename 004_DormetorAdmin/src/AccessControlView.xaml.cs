using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dormetor.Data;
using Dormetor.Data.Pos;
using Dormetor.Domain;

namespace Dormetor.Admin;

/// <summary>
/// Access control: edit which cashier roles exist and, for each one, what level of access it
/// gets on each of the 10 features. Only a Full Admin (see <see cref="AdminSession"/>) can save.
///
/// The role list combines the RMH user roles with the roles already configured here. A role
/// marked Full Admin bypasses the per-feature grid entirely.
///
/// The FIRST person into this screen on a given database doesn't need to configure anything to
/// keep using it: if no roles are configured yet, every signed-in cashier is treated Full Admin
/// (the bootstrap default), so nothing changes for them until somebody deliberately saves
/// something here.
/// </summary>
public partial class AccessControlView : UserControl
{
    /// <summary>
    /// Both data sources are built once per view from the same connection string; every Load and
    /// every role switch reads through them again rather than caching results.
    /// </summary>
    private readonly PosReferenceDataAdapter _cashierRoleAdapter = new(AppConnection.ConnectionString);
    private readonly AdminAccessControlRepository _repository = new(AppConnection.ConnectionString);
    /// <summary>
    /// Set while the editor or selector is filled from code, so the handlers below don't treat
    /// those programmatic changes as user edits.
    /// </summary>
    private bool _suppressEvents; // guards the selection-changed handlers while we're filling/programmatically changing the editor

    public AccessControlView()
    {
        InitializeComponent();
        // Each feature box offers every PermissionLevel value; the editor later assigns
        // SelectedItem as a PermissionLevel, so the items must be the enum values themselves.
        foreach ((FeatureKey _, ComboBox box) in FeatureBoxes)
            box.ItemsSource = Enum.GetValues<PermissionLevel>();
        Load();
    }

    // Pairs each combo box in the editor with the FeatureKey it edits, so load/save is table-driven
    // instead of a hand-written list per feature.
    private (FeatureKey feature, ComboBox box)[] FeatureBoxes =>
    [
        (FeatureKey.Rewards, Perm_Rewards!), (FeatureKey.EarnRules, Perm_EarnRules!), (FeatureKey.Members, Perm_Members!),
        (FeatureKey.UnderCostRules, Perm_UnderCostRules!), (FeatureKey.CustomRedemption, Perm_CustomRedemption!),
        (FeatureKey.AgeRestrictionRules, Perm_AgeRestrictionRules!), (FeatureKey.TalrizoSync, Perm_TalrizoSync!),
        (FeatureKey.TalrizoPricing, Perm_TalrizoPricing!), (FeatureKey.ScanData, Perm_ScanData!), (FeatureKey.AuditLog, Perm_AuditLog!),
    ];

    public void Load()
    {
        try
        {
            // Replacing ItemsSource and SelectedItem raises SelectionChanged; suppressing it here
            // avoids loading the editor mid-refresh, and the one explicit call after the finally
            // does it instead.
            _suppressEvents = true;
            IReadOnlyList<string> rmhRoles = _cashierRoleAdapter.GetAllPosUserRoleNames();
            IReadOnlyList<AdminRoleAccessRecord> configured = _repository.GetAllRoleAccess();

            ConfiguredRolesGrid.ItemsSource = configured;
            // The notice is driven only by the configured count, so an empty table reads as the
            // bootstrap state even right after the last role is removed.
            BootstrapNoticeText.Text = configured.Count == 0
                ? "No roles are configured yet - every signed-in cashier currently has Full Admin access (bootstrap default). Configuring any role below turns real enforcement on: from that point, any role not explicitly listed here defaults to None on every feature."
                : $"{configured.Count} role(s) configured. Any RMH role not listed above defaults to None on every feature.";

            // Roles that exist in RMH OR are already configured here, so a full-admin/limited grant
            // for a role RMH hasn't used at all yet can still be set up ahead of time.
            List<string> allRoleNames = rmhRoles.Concat(configured.Select(c => c.RoleName))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Keeps the user on the same role across a reload, matched case-sensitively against
            // the new list; otherwise it falls back to the first name, or null when there are no
            // roles at all.
            string? previouslySelected = RoleSelector.SelectedItem as string;
            RoleSelector.ItemsSource = allRoleNames;
            RoleSelector.SelectedItem = previouslySelected is not null && allRoleNames.Contains(previouslySelected)
                ? previouslySelected
                : allRoleNames.FirstOrDefault();
        }
        catch (Exception ex)
        {
            // On failure the grid and selector keep whatever they held before, and the editor is
            // still refreshed from that state below.
            StatusText.Text = "Could not load: " + ex.Message;
        }
        finally
        {
            _suppressEvents = false;
        }

        // Runs even after a load failure, so the buttons are disabled when no role ends up
        // selected.
        LoadSelectedRoleIntoEditor();
    }

    private void ConfiguredRolesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressEvents || ConfiguredRolesGrid.SelectedItem is not AdminRoleAccessRecord selected) return;
        // Role names are matched case-insensitively because the selector's list is deduplicated
        // that way and may hold RMH's spelling of a configured name.
        RoleSelector.SelectedItem = RoleSelector.ItemsSource?
            .Cast<string>().FirstOrDefault(n => string.Equals(n, selected.RoleName, StringComparison.OrdinalIgnoreCase));
    }

    private void RoleSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_suppressEvents) LoadSelectedRoleIntoEditor();
    }

    private void LoadSelectedRoleIntoEditor()
    {
        string? roleName = RoleSelector.SelectedItem as string;
        EditingRoleText.Text = roleName ?? "(no role selected)";
        bool hasRoleSelected = roleName is not null;

        FullAdminCheckBox.IsEnabled = hasRoleSelected;
        SaveRoleButton.IsEnabled = hasRoleSelected;
        RemoveRoleButton.IsEnabled = hasRoleSelected;
        // With no role selected the feature boxes and checkbox keep their previous values; only
        // the buttons and checkbox are disabled.
        if (!hasRoleSelected) return;

        // A role missing from the configured list loads as not Full Admin, matching how an
        // unlisted role is treated once any role is configured.
        AdminRoleAccessRecord? existing = ((IEnumerable<AdminRoleAccessRecord>?)ConfiguredRolesGrid.ItemsSource)
            ?.FirstOrDefault(r => string.Equals(r.RoleName, roleName, StringComparison.OrdinalIgnoreCase));

        // Features not configured for this role yet show as None.
        Dictionary<FeatureKey, PermissionLevel> existingPermissions;
        try
        {
            existingPermissions = _repository.GetAllFeaturePermissions()
                .Where(p => string.Equals(p.RoleName, roleName, StringComparison.OrdinalIgnoreCase))
                .ToDictionary(p => p.FeatureKey, p => p.Level);
        }
        catch (Exception ex)
        {
            // The editor still shows the previous role's values, so they must not be saved as
            // this role's.
            SaveRoleButton.IsEnabled = false;
            StatusText.Text = "Could not load: " + ex.Message;
            return;
        }

        try
        {
            _suppressEvents = true;
            // Suppressed so that setting the checkbox doesn't run FullAdminCheckBox_Changed; the
            // panel state is applied once after the finally.
            FullAdminCheckBox.IsChecked = existing?.IsFullAdmin ?? false;
            foreach ((FeatureKey feature, ComboBox box) in FeatureBoxes)
                box.SelectedItem = existingPermissions.TryGetValue(feature, out PermissionLevel level) ? level : PermissionLevel.None;
        }
        finally
        {
            _suppressEvents = false;
        }
        // A Full Admin role's per-feature boxes are greyed out because that grant ignores them.
        FeaturesPanel.IsEnabled = !(FullAdminCheckBox.IsChecked ?? false);
    }

    private void FullAdminCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (!_suppressEvents) FeaturesPanel.IsEnabled = !(FullAdminCheckBox.IsChecked ?? false);
    }

    private void SaveRoleButton_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "";
        // Checked on every save, not only when the screen opens, because the session's rights may
        // not allow writes even if the view is shown.
        if (!AdminSession.RequireFullAdmin()) return;
        if (RoleSelector.SelectedItem is not string roleName) { StatusText.Text = "Select a role first."; return; }
        bool granted = FullAdminCheckBox.IsChecked ?? false;

        // Only a save that turns Full Admin off can drop the count to zero, so the check is
        // skipped when granting.
        try
        {
            if (!granted && WouldLeaveZeroFullAdminRoles(roleName, granted) &&
                MessageBox.Show("Saving this would leave NO role configured as Full Admin. If every cashier only holds roles with no Full Admin access, nobody will be able to open Access Control again to fix it.\n\nSave anyway?",
                    "DORMETOR Admin", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                return;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Save failed: " + ex.Message;
            return;
        }

        // If this role is a full admin, the whole per-feature grid is irrelevant (Full Admin bypasses
        // every individual grid) -- save a clean slate of zero explicit grants. Otherwise, save only
        // the non-None combo box values; anything left at None is simply not stored (which is also
        // exactly what None means at runtime).
        List<AdminRoleFeaturePermissionRecord> featurePermissions = granted
            ? new List<AdminRoleFeaturePermissionRecord>()
            : FeatureBoxes
                .Where(fb => fb.box.SelectedItem is PermissionLevel l && l != PermissionLevel.None)
                .Select(fb => new AdminRoleFeaturePermissionRecord(roleName, fb.feature, (PermissionLevel)fb.box.SelectedItem!))
                .ToList();

        try
        {
            // Status is set only after the repository call returns, and the view reloads only on
            // success, so a failed save leaves the user's unsaved edits in place.
            _repository.SaveRole(new AdminRoleAccessRecord(roleName, granted), featurePermissions);
            StatusText.Text = $"Saved \"{roleName}\".";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Save failed: " + ex.Message;
            return;
        }
        Load();
    }

    private void RemoveRoleButton_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "";
        if (!AdminSession.RequireFullAdmin()) return;
        if (RoleSelector.SelectedItem is not string roleName) { StatusText.Text = "Select a role first."; return; }

        // Removing a role is treated as setting it to not Full Admin, since a deleted role no
        // longer counts toward the total.
        try
        {
            if (WouldLeaveZeroFullAdminRoles(roleName, isFullAdminAfterChange: false))
            {
                if (MessageBox.Show($"Removing \"{roleName}\"'s configuration would leave NO role configured as Full Admin.\n\nRemove anyway?",
                        "DORMETOR Admin", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                    return;
            }
            else if (MessageBox.Show($"Remove \"{roleName}\"'s Access Control configuration? It will default to None on every feature (unless the whole table becomes empty again, which would make it Full Admin - the bootstrap default).",
                    "DORMETOR Admin", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                return;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Remove failed: " + ex.Message;
            return;
        }

        try
        {
            // Deleting the last configured role returns the database to the bootstrap state
            // described in the confirmation above.
            _repository.DeleteRole(roleName);
            StatusText.Text = $"Removed \"{roleName}\".";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Remove failed: " + ex.Message;
            return;
        }
        Load();
    }

    /// <summary>
    /// A configuration where zero roles are marked Full Admin is dangerous exactly the same way
    /// an empty table already is: once no admin area can open for anyone, this screen stops being
    /// reachable too.
    /// </summary>
    private bool WouldLeaveZeroFullAdminRoles(string roleNameBeingChanged, bool isFullAdminAfterChange)
    {
        // Reads fresh from the repository rather than the grid, so roles saved elsewhere since the
        // last Load are counted.
        IEnumerable<AdminRoleAccessRecord> others = _repository.GetAllRoleAccess()
            .Where(r => !string.Equals(r.RoleName, roleNameBeingChanged, StringComparison.OrdinalIgnoreCase));
        // With no other roles configured, All returns true, so changing the only role to non-admin
        // also warns.
        if (!isFullAdminAfterChange) return others.All(r => !r.IsFullAdmin);
        return false; // turning Full Admin ON can only ever raise the count above zero, never leave it empty
    }
}
