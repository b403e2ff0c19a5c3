/*
 * Form for creating or editing one age restriction rule. BeginEdit fills the fields from an
 * existing rule or from defaults. The scope selector shows or hides the scope id fields. Save
 * builds a rule from the fields and writes it through the repository, and Saved and Cancelled tell
 * the host when the form is done. Errors from building or saving appear in the footer, and the
 * held existing rule decides whether saving keeps its id.
 */
using System.Windows;
using System.Windows.Controls;
using Dormetor.Data;
using Dormetor.Domain;

namespace Dormetor.Admin
{
    public partial class AgeRestrictionRuleEditView : UserControl
    {
        private readonly AgeRestrictionRuleRepository _repository = new(AppConnection.ConnectionString);
        private AgeRestrictionRule? _existing;

        public event EventHandler? Saved;
        public event EventHandler? Cancelled;

        public AgeRestrictionRuleEditView()
        {
            InitializeComponent();
            // The combo holds the enum values themselves, so SelectedItem can be pattern-matched
            // as AgeRestrictionScopeType elsewhere.
            ScopeTypeBox.ItemsSource = Enum.GetValues(typeof(AgeRestrictionScopeType));
        }

        /// <summary>
        /// Resets every field and the error text, so calling it again fully replaces whatever the
        /// previous rule left in the form.
        /// </summary>
        public void BeginEdit(AgeRestrictionRule? existing)
        {
            _existing = existing;
            Footer.ErrorMessage = "";
            // Without full AgeRestrictionRules access the form still opens, but Save is disabled.
            Footer.SaveEnabled = AdminSession.HasFull(FeatureKey.AgeRestrictionRules);

            if (existing is null)
            {
                HeaderText.Text = "New age restriction rule";
                NameBox.Text = "";
                MinimumAgeBox.Text = "";
                IsEnabledBox.IsChecked = true;
                ScopeTypeBox.SelectedItem = AgeRestrictionScopeType.Global;
                ScopeIdBox.Text = "";
            }
            else
            {
                HeaderText.Text = $"Age restriction rule - {existing.Name}";
                NameBox.Text = existing.Name;
                // Invariant culture keeps the age round-tripping through BuildRule's invariant
                // parse.
                MinimumAgeBox.Text = existing.MinimumAge.ToString(System.Globalization.CultureInfo.InvariantCulture);
                IsEnabledBox.IsChecked = existing.IsEnabled;
                ScopeTypeBox.SelectedItem = existing.ScopeType;
                ScopeIdBox.Text = existing.ScopeId ?? "";
            }

            // Called directly because assigning the scope that is already selected raises no
            // SelectionChanged.
            UpdatePanelVisibility();
        }

        private void ScopeTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => UpdatePanelVisibility();

        private void UpdatePanelVisibility()
        {
            // Skips the update while the control is still initializing.
            if (!IsInitialized)
                return;

            // A null or Global selection hides the id fields, and any other scope shows them.
            var hideScopeId = ScopeTypeBox.SelectedItem is not AgeRestrictionScopeType scopeType
                              || scopeType == AgeRestrictionScopeType.Global;

            ScopeIdLabel.Visibility = hideScopeId ? Visibility.Collapsed : Visibility.Visible;
            ScopeIdPanel.Visibility = hideScopeId ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Footer_Save(object sender, RoutedEventArgs e)
        {
            // Permission is checked again at save time, even though BeginEdit already set the Save
            // button's state.
            if (!AdminSession.RequireFull(FeatureKey.AgeRestrictionRules))
                return;

            try
            {
                var rule = BuildRule();
                _repository.Save(rule);
                // Saved fires only after the write succeeds. Any exception skips it, and its
                // message goes to the footer.
                Saved?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Footer.ErrorMessage = ex.Message;
            }
        }

        private void Footer_Cancel(object sender, RoutedEventArgs e)
            => Cancelled?.Invoke(this, EventArgs.Empty);

        private void BrowseScopeId_Click(object sender, RoutedEventArgs e)
        {
            // Only Item, Department and Category have catalog lists to browse. Global or no
            // selection maps to null.
            var kind = (ScopeTypeBox.SelectedItem as AgeRestrictionScopeType?) switch
            {
                AgeRestrictionScopeType.Item => CatalogKind.Item,
                AgeRestrictionScopeType.Department => CatalogKind.Department,
                AgeRestrictionScopeType.Category => CatalogKind.Category,
                _ => (CatalogKind?)null
            };
            if (kind is null)
            {
                MessageBox.Show("Choose a Scope of Item, Department, or Category first.", "DORMETOR Admin",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The current text is passed as the starting selection, and a confirmed pick replaces
            // it entirely with the picker's ids.
            var picker = new CatalogPickerWindow(kind.Value, multiSelect: true, ScopeIdBox.Text)
            {
                Owner = Window.GetWindow(this)
            };
            if (picker.ShowDialog() == true)
                ScopeIdBox.Text = picker.ResultIds;
        }

        private AgeRestrictionRule BuildRule()
        {
            var name = NameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Age restriction rule name is required.", nameof(name));

            if (!int.TryParse(MinimumAgeBox.Text.Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var minimumAge))
                throw new ArgumentException("Minimum Age must be a whole number.", nameof(minimumAge));

            // For example, "18" parses and passes, "-1" parses but fails here, and "18.5" already
            // fails the parse above.
            if (minimumAge <= 0)
                throw new ArgumentOutOfRangeException(nameof(minimumAge), minimumAge, "Minimum age must be positive.");

            var isEnabled = IsEnabledBox.IsChecked ?? false;
            if (ScopeTypeBox.SelectedItem is not AgeRestrictionScopeType scopeType)
                throw new ArgumentException("Scope is required.", "selectedScopeType");

            // Whitespace-only text becomes null, and any other text is trimmed.
            var scopeId = string.IsNullOrWhiteSpace(ScopeIdBox.Text) ? null : ScopeIdBox.Text.Trim();
            if (scopeType != AgeRestrictionScopeType.Global && string.IsNullOrWhiteSpace(scopeId))
                throw new ArgumentException("Scope id is required unless scope is Global.", nameof(scopeId));
            // Global rules drop any leftover id, such as one entered before switching the scope to
            // Global.
            if (scopeType == AgeRestrictionScopeType.Global)
                scopeId = null;

            // Editing keeps the existing rule's id, while a new rule gets a fresh Guid.
            return AgeRestrictionRule.Restore(_existing?.Id ?? Guid.NewGuid(), name, isEnabled, minimumAge, scopeType, scopeId);
        }
    }
}
