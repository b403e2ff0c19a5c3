/*
 * Main window of the admin app: it keeps one prebuilt view per area and swaps them into
 * ContentHost, and it hides sidebar buttons the signed-in cashier is not allowed to use. The
 * constructor fills _navItems, filters it by session permissions and checks the first visible
 * button. Checking a button lets NavItem_Checked map that button's Tag to a view. Each list view
 * raises an edit request, and the window answers by starting its editor and showing it. The
 * editor's Saved and Cancelled handlers, built by ReturnTo, put the list back. Menu handlers for
 * administration first pass AdminSession.RequireFullAdmin, and log-out rebuilds the whole window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.SqlClient;
using Dormetor.Data;
using Dormetor.Domain;
using Dormetor.Licensing;
using Dormetor.Licensing.Client;

namespace Dormetor.Admin;

public partial class MainWindow : Window
{
    /// <summary>
    /// Pixel widths given to SidebarColumn. The expanded width fits icon and label, and the
    /// collapsed width fits only the icon column.
    /// </summary>
    private const double SidebarExpandedWidth = 222;
    private const double SidebarCollapsedWidth = 60;

    // The reward list, and the editor swapped into the content area while editing a reward.
    private readonly RewardsView _rewardsView = new();
    /// <summary>
    /// The same editor instance is reused for every edit, so each edit has to begin through
    /// BeginEdit before the editor is shown.
    /// </summary>
    private readonly RewardEditView _rewardEditView = new();

    // The under-cost rule list, and the editor swapped into the content area while editing one.
    private readonly UnderCostRulesView _underCostRulesView = new();
    /// <summary>
    /// Has no editor of its own; it is only ever shown straight from its nav button.
    /// </summary>
    private readonly CustomRedemptionView _customRedemptionView = new();
    private readonly UnderCostRuleEditView _underCostRuleEditView = new();

    // The earn rule list, and the editor swapped into the content area while editing one.
    private readonly EarnRulesView _earnRulesView = new();
    private readonly EarnRuleEditView _earnRuleEditView = new();

    // The age-restriction rule list, and the editor swapped into the content area while editing one.
    private readonly AgeRestrictionRulesView _ageRestrictionRulesView = new();
    private readonly AgeRestrictionRuleEditView _ageRestrictionRuleEditView = new();

    // Member lookup, and the views swapped into the content area while adjusting points or editing
    // the member's personal information.
    private readonly MembersView _membersView = new();
    private readonly PointsAdjustmentView _pointsAdjustmentView = new();
    private readonly CustomerEditView _customerEditView = new();
    /// <summary>
    /// These pages are shown directly from the sidebar and do not swap in any sub-editor.
    /// </summary>
    private readonly AuditLogView _auditLogView = new();
    private readonly TalrizoSyncView _talrizoSyncView = new();
    private readonly TalrizoPricingView _talrizoPricingView = new();
    private readonly ScanDataView _scanDataView = new();
    /// <summary>
    /// Both manufacturer placeholder pages share the static feature list. Static fields are
    /// initialized before any instance field, so using ManufacturerPlannedFeatures before its
    /// declaration is fine.
    /// </summary>
    private readonly ComingSoonView _itgSoonView = new(
        "ITG Brands",
        "ITG Brands scan data and price promotions are on the way. Once released, this page works the same way Talrizo does today.",
        ManufacturerPlannedFeatures);
    private readonly ComingSoonView _rjrSoonView = new(
        "RJ Reynolds",
        "RJ Reynolds scan data and price promotions are on the way. Once released, this page works the same way Talrizo does today.",
        ManufacturerPlannedFeatures);
    /// <summary>
    /// Reachable only when the cashier is a Full Admin, since ApplyPermissionFiltering sets its nav
    /// button's visibility from IsFullAdmin alone.
    /// </summary>
    private readonly AccessControlView _accessControlView = new();

    // Every nav button paired with the feature area it belongs to, so the sidebar can be
    // filtered to what the logged-in cashier is allowed to use.
    private (RadioButton Button, FeatureKey? Feature)[] _navItems = Array.Empty<(RadioButton, FeatureKey?)>();

    /// <summary>
    /// Bullet list shown on both manufacturer placeholder pages.
    /// </summary>
    private static readonly string[] ManufacturerPlannedFeatures =
    [
        "Daily pull of manufacturer promotions and pricing",
        "Promotions applied automatically at the register",
        "Sales included in the weekly scan data file",
        "Discount report per promotion",
    ];

    /// <summary>
    /// The steps must run in this order: named controls must exist, then the sidebar must be
    /// filtered, then a landing page is chosen, then events are wired and labels are captured.
    /// </summary>
    public MainWindow()
    {
        // Creates the named XAML elements (NavRewards, ContentHost and the rest) that every later
        // line depends on.
        InitializeComponent();

        // Both manufacturer placeholder buttons share FeatureKey.ScanData with NavScanData, so
        // granting scan data access shows all three together.
        _navItems =
        [
            (NavRewards, FeatureKey.Rewards),
            (NavEarnRules, FeatureKey.EarnRules),
            (NavMembers, FeatureKey.Members),
            (NavCustomRedemption, FeatureKey.CustomRedemption),
            (NavUnderCostRules, FeatureKey.UnderCostRules),
            (NavAgeRestrictionRules, FeatureKey.AgeRestrictionRules),
            (NavTalrizoSync, FeatureKey.TalrizoSync),
            (NavTalrizoPricing, FeatureKey.TalrizoPricing),
            (NavItgSoon, FeatureKey.ScanData),
            (NavRjrSoon, FeatureKey.ScanData),
            (NavScanData, FeatureKey.ScanData),
            (NavAuditLog, FeatureKey.AuditLog),
            (NavAccessControl, null)   // Full Admin only - no feature key, checked via IsFullAdmin below
        ];

        // Shows the extension version from LicenseConstants in the sidebar.
        VersionText.Text = "v" + LicenseConstants.ExtensionVersion;
        // Must run before the landing page is picked, because that choice reads each button's
        // Visibility.
        ApplyPermissionFiltering();
        // The title reads the session only once, here. A different cashier therefore gets a
        // correct title only because log-out builds a new MainWindow.
        Title = BuildTitle();

        // Land on the first section this cashier can actually use. When no nav button is
        // visible at all, the content pane shows a "no access" message instead.
        var firstVisibleNav = _navItems.Select(i => i.Button).FirstOrDefault(nav => nav.Visibility == Visibility.Visible);
        // FirstOrDefault yields null when every button in _navItems is collapsed. NavSettings is
        // not in _navItems, so it is never the landing page.
        if (firstVisibleNav != null)
        {
            // Checking the button is what loads its page, through the nav buttons' Checked
            // handling, rather than setting ContentHost directly.
            firstVisibleNav.IsChecked = true;
        }
        else
        {
            ContentHost.Content = new TextBlock
            {
                Text = "You don't have access to any area of this application. Ask a Full Admin to grant access in Access Control.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(8)
            };
        }

        // Leaving an editor always returns to the list it came from; a save also reloads that list.
        var (rewardSaved, rewardCancelled) = ReturnTo(_rewardsView, _rewardsView.Refresh);
        // The list hands over the item to edit, and the editor is prepared with it before it
        // replaces the list in the content area.
        _rewardsView.EditRequested += (_, existing) =>
        {
            _rewardEditView.BeginEdit(existing);
            ContentHost.Content = _rewardEditView;
        };
        _rewardEditView.Saved += rewardSaved;
        _rewardEditView.Cancelled += rewardCancelled;

        var (ruleSaved, ruleCancelled) = ReturnTo(_underCostRulesView, _underCostRulesView.Refresh);
        _underCostRulesView.EditRequested += (_, existing) =>
        {
            _underCostRuleEditView.BeginEdit(existing);
            ContentHost.Content = _underCostRuleEditView;
        };
        _underCostRuleEditView.Saved += ruleSaved;
        _underCostRuleEditView.Cancelled += ruleCancelled;

        var (earnRuleSaved, earnRuleCancelled) = ReturnTo(_earnRulesView, _earnRulesView.Refresh);
        _earnRulesView.EditRequested += (_, existing) =>
        {
            _earnRuleEditView.BeginEdit(existing);
            ContentHost.Content = _earnRuleEditView;
        };
        _earnRuleEditView.Saved += earnRuleSaved;
        _earnRuleEditView.Cancelled += earnRuleCancelled;

        var (ageRuleSaved, ageRuleCancelled) = ReturnTo(_ageRestrictionRulesView, _ageRestrictionRulesView.Refresh);
        _ageRestrictionRulesView.EditRequested += (_, existing) =>
        {
            _ageRestrictionRuleEditView.BeginEdit(existing);
            ContentHost.Content = _ageRestrictionRuleEditView;
        };
        _ageRestrictionRuleEditView.Saved += ageRuleSaved;
        _ageRestrictionRuleEditView.Cancelled += ageRuleCancelled;

        // Both member sub-views share one handler pair. Their save calls RefreshCurrentMember, so
        // the member being viewed is reloaded instead of the whole lookup.
        var (memberSubSaved, memberSubCancelled) = ReturnTo(_membersView, _membersView.RefreshCurrentMember);
        _membersView.AdjustPointsRequested += (_, request) =>
        {
            // The adjustment view gets the account, its summary and the current balance from the
            // request, so it does not look the member up again.
            _pointsAdjustmentView.BeginAdjust(request.AccountNumber, request.MemberSummary, request.CurrentBalance);
            ContentHost.Content = _pointsAdjustmentView;
        };
        _pointsAdjustmentView.Saved += memberSubSaved;
        _pointsAdjustmentView.Cancelled += memberSubCancelled;
        // The customer editor gets only the account number and loads the rest through BeginEdit.
        _membersView.EditCustomerRequested += (_, accountNumber) =>
        {
            _customerEditView.BeginEdit(accountNumber);
            ContentHost.Content = _customerEditView;
        };
        _customerEditView.Saved += memberSubSaved;
        _customerEditView.Cancelled += memberSubCancelled;

        // Capture each button's own label now, while it is defined, because
        // ToggleSidebarButton_Click clears Content while the sidebar is collapsed and would otherwise lose it.
        // Built once here rather than per call - these labels never change at runtime, only
        // whether each one is currently shown.
        _navFullLabels = _navItems.Select(i => i.Button).Append(NavSettings)
            .ToDictionary(nav => nav, nav => (string)nav.Content!);
    }

    /// <summary>
    /// Assigned once in the constructor and only read afterwards, when the sidebar is toggled.
    /// </summary>
    private readonly Dictionary<RadioButton, string> _navFullLabels;

    /// <summary>
    /// Builds the window title from the database name in the app connection string and from the
    /// signed-in cashier's name.
    /// </summary>
    private static string BuildTitle()
    {
        string? catalog = null;
        // SqlConnectionStringBuilder throws on a malformed connection string. When it does, the
        // title simply leaves out the database name.
        try { catalog = new SqlConnectionStringBuilder(AppConnection.ConnectionString).InitialCatalog; }
        catch { /* leave catalog null */ }

        var cashier = AdminSession.CashierName;

        var title = "Dormetor Admin";
        if (!string.IsNullOrWhiteSpace(catalog)) title += ": " + catalog;
        if (!string.IsNullOrWhiteSpace(cashier))
        {
            // With catalog "StoreDb" and cashier "X", the title is "Dormetor Admin: StoreDb (X)".
            // With no catalog it is "Dormetor Admin: X". With neither it is "Dormetor Admin".
            title += string.IsNullOrWhiteSpace(catalog) ? ": " + cashier : " (" + cashier + ")";
        }

        return title;
    }

    // Shows only the feature areas this cashier has been granted. A Full Admin sees (and can
    // still toggle) every area, but Access Control itself and the database settings are Full
    // Admin only - never given away through FeatureAccess.
    private void ApplyPermissionFiltering()
    {
        // Entries with a null feature are skipped here and handled by the Full Admin checks below.
        foreach (var (button, feature) in _navItems)
        {
            if (feature is { } key)
            {
                button.Visibility = AdminSession.HasAccess(key) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        // These two depend only on IsFullAdmin, so no FeatureAccess grant can reveal them.
        NavAccessControl.Visibility = AdminSession.IsFullAdmin ? Visibility.Visible : Visibility.Collapsed;
        SettingsAdminPanel.Visibility = AdminSession.IsFullAdmin ? Visibility.Visible : Visibility.Collapsed;
        SettingsSignedInText.Text = string.IsNullOrWhiteSpace(AdminSession.CashierName)
            ? "Not signed in."
            : "Signed in as " + AdminSession.CashierName + ".";
    }

    /// <summary>
    /// Starts true, and each click of the toggle button flips it.
    /// </summary>
    private bool _sidebarExpanded = true;

    /// <summary>
    /// Collapsing narrows the column to 60, hides group headers, opens every group, and moves each
    /// label into a tooltip. Expanding reverses each of these steps.
    /// </summary>
    private void ToggleSidebarButton_Click(object sender, RoutedEventArgs e)
    {
        _sidebarExpanded = !_sidebarExpanded;

        // Expanded gives a 222-wide column and collapsed gives a 60-wide one.
        SidebarColumn.Width = new GridLength(_sidebarExpanded ? SidebarExpandedWidth : SidebarCollapsedWidth);

        var labelVisibility = _sidebarExpanded ? Visibility.Visible : Visibility.Collapsed;

        // Group headers are hidden while the sidebar is collapsed, and every group panel is
        // opened so all nav icons stay reachable; expanding the sidebar closes the groups again.
        foreach (var toggle in GroupToggles)
        {
            toggle.Visibility = labelVisibility;
            // When collapsing, _sidebarExpanded is false, so each group is opened (true). When
            // expanding, each group is closed (false).
            SetGroupExpanded(toggle, !_sidebarExpanded);
        }

        var alignment = _sidebarExpanded ? HorizontalAlignment.Left : HorizontalAlignment.Center;

        foreach (var (nav, fullLabel) in _navFullLabels)
        {
            // The label is restored from _navFullLabels because Content is null while the sidebar
            // is collapsed.
            nav.Content = _sidebarExpanded ? fullLabel : null;
            nav.HorizontalContentAlignment = alignment;
            // While collapsed, hovering an icon still shows its full label.
            nav.ToolTip = _sidebarExpanded ? null : fullLabel;
        }

        ToggleSidebarButton.ToolTip = _sidebarExpanded ? "Collapse navigation" : "Expand navigation";
    }

    /// <summary>
    /// Builds a new array each time it is read. Each toggle's Tag must name a StackPanel in this
    /// window for SetGroupExpanded to work.
    /// </summary>
    private Button[] GroupToggles => [LoyaltyGroupToggle, ComplianceGroupToggle, ScanDataGroupToggle, SystemGroupToggle];

    private void GroupToggle_Click(object sender, RoutedEventArgs e)
    {
        var toggle = (Button)sender;
        // Reads the current state from the NavGroup attached property and flips it, so each click
        // alternates between open and closed.
        SetGroupExpanded(toggle, !NavGroup.GetIsExpanded(toggle));
    }

    private void SetGroupExpanded(Button toggle, bool expanded)
    {
        // Stores the state on the toggle so GroupToggle_Click can read it back later.
        NavGroup.SetIsExpanded(toggle, expanded);
        var panelName = (string)toggle.Tag;
        // FindName looks up the panel named in the toggle's Tag. If the Tag is not a string or the
        // name is not a StackPanel, the casts throw.
        var panel = (StackPanel)FindName(panelName);
        panel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
    }

    private void NavItem_Checked(object sender, RoutedEventArgs e)
    {
        // Senders other than a RadioButton with a string Tag are ignored and leave the page as it
        // is.
        if (sender is not RadioButton nav || nav.Tag is not string tag)
        {
            return;
        }

        // Settings is a separate element, not a ContentHost view, so the two are shown and hidden
        // opposite each other.
        var isSettings = tag == "Settings";
        SettingsPage.Visibility = isSettings ? Visibility.Visible : Visibility.Collapsed;
        ContentHost.Visibility = isSettings ? Visibility.Collapsed : Visibility.Visible;

        if (isSettings)
        {
            return;
        }

        // An unknown tag keeps the current content. Moving to another area simply replaces any
        // open editor, and that editor's Saved and Cancelled never fire. Views are reused, so each
        // keeps its state between visits.
        ContentHost.Content = tag switch
        {
            "Rewards" => _rewardsView,
            "EarnRules" => _earnRulesView,
            "Members" => _membersView,
            "UnderCostRules" => _underCostRulesView,
            "CustomRedemption" => _customRedemptionView,
            "AgeRestrictionRules" => _ageRestrictionRulesView,
            "TalrizoSync" => _talrizoSyncView,
            "TalrizoPricing" => _talrizoPricingView,
            "ItgSoon" => _itgSoonView,
            "RjrSoon" => _rjrSoonView,
            "ScanData" => _scanDataView,
            "AuditLog" => _auditLogView,
            "AccessControl" => _accessControlView,
            _ => ContentHost.Content,
        };
    }

    private void ChangeMyPasswordMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Opens the password dialog for the signed-in cashier's id as a modal window owned by this
        // one.
        var window = new ChangePasswordWindow(AdminSession.CashierId)
        {
            Owner = this
        };
        window.ShowDialog();
    }

    private void LogOutMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Any answer other than Yes leaves the session untouched.
        if (MessageBox.Show(
                "Log out and switch user?",
                "DORMETOR Admin",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // The session is cleared before the login dialog opens, so nothing from the old cashier
        // carries over.
        AdminSession.Clear();

        var login = new LoginWindow();
        // ShowDialog returns a nullable bool, and only true counts as a login. False or null shuts
        // the app down.
        if (login.ShowDialog() == true)
        {
            // Clear and reset the whole app against the newly logged-in cashier rather than
            // continuing to use this (now stale) MainWindow instance and its pages.
            var fresh = new MainWindow();
            // The new window is shown before this one closes, so a window stays open throughout
            // the switch.
            fresh.Show();
            Close();
        }
        else
        {
            Application.Current.Shutdown();
        }
    }

    private void ChangeDatabaseConnectionMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Returns early when RequireFullAdmin reports that the cashier is not a Full Admin. Every
        // admin menu action below starts with the same check.
        if (!AdminSession.RequireFullAdmin())
        {
            return;
        }

        // TryLoad's result, possibly null, is passed straight to the setup window. AppConnection
        // is not changed here, which is why the message asks for a restart.
        var window = new ConnectionSetupWindow(SharedConnectionSettingsStore.TryLoad())
        {
            Owner = this
        };

        if (window.ShowDialog() == true)
        {
            MessageBox.Show(
                "Database connection updated. Please restart DORMETOR Admin for the change to take effect.",
                "DORMETOR Admin",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    private void ChooseCatalogTablesMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (!AdminSession.RequireFullAdmin())
        {
            return;
        }

        var settings = SharedConnectionSettingsStore.TryLoad();
        // Choosing tables needs saved connection settings to change, so without them the method
        // warns and stops.
        if (settings is null)
        {
            MessageBox.Show(
                "No saved database connection was found.",
                "DORMETOR Admin",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var window = new CatalogTableSetupWindow(AppConnection.ConnectionString, settings)
        {
            Owner = this
        };
        if (window.ShowDialog() == true)
        {
            // The settings are saved, and then the effective table names are copied into
            // AppConnection. Later queries use the new tables without a restart.
            SharedConnectionSettingsStore.Save(window.UpdatedSettings);
            AppConnection.ItemTable = window.UpdatedSettings.EffectiveItemTable;
            AppConnection.DepartmentTable = window.UpdatedSettings.EffectiveDepartmentTable;
            AppConnection.CategoryTable = window.UpdatedSettings.EffectiveCategoryTable;
        }
    }

    private void DeviceIdMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (!AdminSession.RequireFullAdmin())
        {
            return;
        }

        string formattedId;
        try
        {
            // Any exception while computing or formatting the hardware fingerprint is shown as a
            // warning, and the method returns without showing an ID.
            formattedId = DeviceIdFormatter.Format(HardwareFingerprint.Compute());
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not compute this device's ID: " + ex.Message, "DORMETOR Admin", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        MessageBox.Show(
            $"This device's ID: {formattedId}\n\nGive us this ID if you ever need to move this license to a different computer.",
            "DORMETOR Admin - Device ID",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void ChangeLicenseMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (!AdminSession.RequireFullAdmin())
        {
            return;
        }

        // The dialog is modal, and its result is not used here.
        var window = new ChangeLicenseWindow { Owner = this };
        window.ShowDialog();
    }

    /// <summary>
    /// Declared async void because it is an event handler. The update check's own prompts take over
    /// after the admin check passes.
    /// </summary>
    private async void CheckForUpdatesMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (!AdminSession.RequireFullAdmin())
        {
            return;
        }

        await AdminUpdates.CheckAndPromptAsync(interactive: true);
    }

    private async void UpdateExtensionsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (!AdminSession.RequireFullAdmin())
        {
            return;
        }

        // Only OK goes on to the update, and Cancel or closing the box stops here.
        var confirm = MessageBox.Show(
            "Checks for updates. If found, RMH POS and this app will close and restart to apply them (about 1 minute) - make sure no sale is open on the register.",
            "DORMETOR Admin",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.OK)
        {
            return;
        }

        // force: false means the update is applied only when a newer release is found.
        await AdminUpdates.UpdateEverythingAsync(force: false);
    }

    private async void ReinstallExtensionsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (!AdminSession.RequireFullAdmin())
        {
            return;
        }

        var confirm = MessageBox.Show(
            "Downloads and reinstalls ALL THREE POS extensions (Loyalty, Under-Cost, Age Verification) from the latest published release, even if they already look up to date. Use this if an extension folder was deleted or a register needs everything put back from nothing.\n\nRMH POS and this app will be closed and restarted to apply this - make sure no sale is open.",
            "DORMETOR Admin - Reinstall Extensions",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.OK)
        {
            return;
        }

        // force: true reinstalls even when the extensions already look up to date.
        await AdminUpdates.UpdateEverythingAsync(force: true);
    }

    /// <summary>
    /// Both shortcut menu items go through CreateShortcut, which holds the Full Admin check.
    /// </summary>
    private void AddDesktopShortcutMenuItem_Click(object sender, RoutedEventArgs e)
        => CreateShortcut(Environment.SpecialFolder.DesktopDirectory, "Desktop");

    private void AddStartMenuShortcutMenuItem_Click(object sender, RoutedEventArgs e)
        => CreateShortcut(Environment.SpecialFolder.Programs, "Start Menu");

    /// <summary>
    /// The target text is used only in the confirmation message. The folder alone decides where
    /// ShortcutInstaller puts the shortcut.
    /// </summary>
    private void CreateShortcut(Environment.SpecialFolder folder, string target)
    {
        if (!AdminSession.RequireFullAdmin())
        {
            return;
        }

        try
        {
            // Any exception from creating the shortcut is shown as an error instead of being
            // passed on.
            ShortcutInstaller.Create(folder);
            MessageBox.Show($"Shortcut added to your {target}.", "DORMETOR Admin", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not create the shortcut: " + ex.Message, "DORMETOR Admin", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The save handler calls refresh before putting the page back, so the list already holds the
    /// saved change when it reappears.
    /// </summary>
    private (System.EventHandler SavedHandler, System.EventHandler CancelledHandler) ReturnTo(UIElement page, System.Action refresh) =>
        (
            (_, _) => { refresh(); ContentHost.Content = page; },
            (_, _) => { ContentHost.Content = page; }
        );
}
