/*
 * Shows the stored custom-redemption settings for editing and writes them back. The role list
 * always comes from the POS role names, and the saved settings only decide which of those roles
 * start selected and whether the enabled box is ticked. Both loading and saving report problems in
 * StatusText and do not throw. Saving requires full access to the CustomRedemption feature.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dormetor.Data;
using Dormetor.Data.Pos;
using Dormetor.Domain;

namespace Dormetor.Admin;

public partial class CustomRedemptionView : UserControl
{
    private readonly CustomRedemptionSettingsRepository _settingsRepository =
        new(AppConnection.ConnectionString);
    private readonly PosReferenceDataAdapter _cashierRoleAdapter =
        new(AppConnection.ConnectionString);

    public CustomRedemptionView()
    {
        InitializeComponent();
        // The button is only a visual hint. SaveButton_Click checks access again before writing.
        SaveButton.IsEnabled = AdminSession.HasFull(FeatureKey.CustomRedemption);
        Load();
    }

    public void Load()
    {
        try
        {
            var roles = _cashierRoleAdapter.GetAllPosUserRoleNames();
            var current = _settingsRepository.Get();

            RolesListBox.ItemsSource = roles;
            EnabledCheckBox.IsChecked = current.Enabled;
            // A role is pre-selected only if it appears in both lists. A stored role that is
            // missing from the POS list is not shown, so the next save drops it.
            foreach (var role in roles.Where(r => current.AuthorizedPosUserRoles.Contains(r)))
                RolesListBox.SelectedItems.Add(role);

            StatusText.Text = string.Empty;
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Failed to load: {ex.Message}";
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // When RequireFull returns false, nothing is saved and StatusText keeps its previous text.
        if (!AdminSession.RequireFull(FeatureKey.CustomRedemption)) return;

        try
        {
            // The saved role list is exactly the current selection, so an empty selection saves an
            // empty list.
            var selected = RolesListBox.SelectedItems.Cast<string>().ToList();
            var settings = new CustomRedemptionSettings(
                selected,
                EnabledCheckBox.IsChecked == true);
            _settingsRepository.Save(settings);
            StatusText.Text = "Saved.";
        }
        catch (System.Exception ex)
        {
            StatusText.Text = $"Save failed: {ex.Message}";
        }
    }
}
