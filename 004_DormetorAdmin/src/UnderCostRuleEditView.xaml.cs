/*
 * Shows a form for creating or editing one under-cost rule and stores it through
 * UnderCostRuleRepository. The host calls BeginEdit with an existing rule or null to fill the
 * controls, then listens for Saved or Cancelled. On save the access right is checked again, and
 * BuildRule reads the controls back into a rule, checks the margins and throws on bad input. Any
 * exception's message goes to the footer and no event is raised. BuildRule takes the Id from the
 * _existing field that BeginEdit sets, so BeginEdit must run before a save.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Dormetor.Data;
using Dormetor.Domain;

namespace Dormetor.Admin
{
    public partial class UnderCostRuleEditView : UserControl
    {
        private readonly UnderCostRuleRepository _repository =
            new(AppConnection.ConnectionString);

        /// <summary>
        /// Set by BeginEdit; null means the form is creating a new rule rather than editing one.
        /// </summary>
        private UnderCostRule? _existing;

        public event EventHandler? Saved;

        public event EventHandler? Cancelled;

        public UnderCostRuleEditView()
        {
            InitializeComponent();

            // The mode box lists every UnderCostSaleMode value, so its SelectedItem is a boxed
            // enum that BuildRule casts straight back.
            ModeBox.ItemsSource = Enum.GetValues(typeof(UnderCostSaleMode));
        }

        public void BeginEdit(UnderCostRule? existing)
        {
            _existing = existing;
            // Clears any error message left by an earlier failed save.
            Footer.ErrorMessage = "";
            // Without full UnderCostRules rights the form still opens, but with Save disabled.
            Footer.SaveEnabled = AdminSession.HasFull(FeatureKey.UnderCostRules);

            if (existing is null)
            {
                HeaderText.Text = "New under-cost rule";

                ModeBox.SelectedItem = UnderCostSaleMode.ManagersOnly;

                RequireOverrideReasonBox.IsChecked = false;
                // A new rule starts enabled, in ManagersOnly mode, with override logging on and no reason
                // required.
                LogEveryOverrideBox.IsChecked = true;
                StoreIdsBox.Text = "";
                AuthorizedPosUserRolesBox.Text = "";
                MinimumMarginPercentBox.Text = "";
                MinimumMarginAmountBox.Text = "";
                IsEnabledBox.IsChecked = true;
            }
            else
            {
                HeaderText.Text = $"Under-cost rule - {existing.Mode}";

                ModeBox.SelectedItem = existing.Mode;

                RequireOverrideReasonBox.IsChecked = existing.RequireOverrideReason;
                LogEveryOverrideBox.IsChecked = existing.LogEveryOverride;

                StoreIdsBox.Text = string.Join(", ", existing.StoreIds);
                AuthorizedPosUserRolesBox.Text = string.Join(", ", existing.AuthorizedPosUserRoles);

                // Invariant culture matches ParseOptionalDecimal, so a value such as 12.5
                // round-trips unchanged; a null margin shows as an empty box.
                MinimumMarginPercentBox.Text = existing.MinimumMarginPercent?.ToString(
                    CultureInfo.InvariantCulture) ?? "";

                MinimumMarginAmountBox.Text = existing.MinimumMarginAmount?.ToString(
                    CultureInfo.InvariantCulture) ?? "";

                IsEnabledBox.IsChecked = existing.IsEnabled;
            }

        }

        private void Footer_Save(object sender, RoutedEventArgs e)
        {
            // Without the full right, nothing is saved and neither event is raised.
            if (!AdminSession.RequireFull(FeatureKey.UnderCostRules))
            {
                return;
            }
            try
            {
                var rule = BuildRule();
                _repository.Save(rule);
                Saved?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // Parse errors, out-of-range margins and repository failures all end here; the
                // form stays open showing the message and Saved is not raised.
                Footer.ErrorMessage = ex.Message;
            }
        }

        private void Footer_Cancel(object sender, RoutedEventArgs e) =>
            Cancelled?.Invoke(this, EventArgs.Empty);

        private UnderCostRule BuildRule()
        {
            // An empty selection fails this cast, and that error is caught and shown by
            // Footer_Save.
            var mode = (UnderCostSaleMode)ModeBox.SelectedItem;

            var requireOverrideReason =
                RequireOverrideReasonBox.IsChecked ?? false;

            var logEveryOverride =
                LogEveryOverrideBox.IsChecked ?? false;

            var storeIds = FormParse.SplitIds(StoreIdsBox.Text);
            var authorizedPosUserRoles = FormParse.SplitIds(AuthorizedPosUserRolesBox.Text);

            // A null (indeterminate) check state counts as false, the same as the ?? false above.
            var isEnabled = IsEnabledBox.IsChecked == true;

            var minimumMarginPercent = ParseOptionalDecimal(MinimumMarginPercentBox.Text);
            var minimumMarginAmount = ParseOptionalDecimal(MinimumMarginAmountBox.Text);

            // An empty box skips this check; otherwise 0 and 150 are rejected while 0.5 and 100
            // are accepted.
            if (minimumMarginPercent.HasValue &&
                (minimumMarginPercent.Value <= 0 || minimumMarginPercent.Value > 100))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(minimumMarginPercent),
                    minimumMarginPercent,
                    "Minimum margin percent must be between 0 (exclusive) and 100 (inclusive).");
            }

            // Zero is accepted here, and only negative amounts are rejected.
            if (minimumMarginAmount.HasValue &&
                minimumMarginAmount.Value < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(minimumMarginAmount),
                    minimumMarginAmount,
                    "Minimum margin amount cannot be negative.");
            }



            // Preserve the existing Id when editing so Save() updates the right row instead
            // of inserting a duplicate. A brand-new rule (null existing) gets a fresh Id.
            return UnderCostRule.Restore(
                _existing?.Id ?? Guid.NewGuid(),
                mode,
                isEnabled,
                requireOverrideReason,
                logEveryOverride,
                storeIds,
                authorizedPosUserRoles,
                minimumMarginPercent,
                minimumMarginAmount);
        }

        /// <summary>
        /// Blank or whitespace-only text means no minimum (null); other text must parse with
        /// invariant culture, so input like "abc" throws a FormatException that ends up in the
        /// footer.
        /// </summary>
        private static decimal? ParseOptionalDecimal(string? text) =>
            string.IsNullOrWhiteSpace(text)
                ? null
                : decimal.Parse(text, CultureInfo.InvariantCulture);
    }
}
