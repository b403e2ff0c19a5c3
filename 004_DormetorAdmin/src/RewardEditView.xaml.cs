/*
 * A WPF editor control that creates or changes a reward and saves it through a RewardRepository.
 * BeginEdit clears the form, records the reward being edited in _existing (null for a new one),
 * fills the boxes and shows only the rows that the selected reward type uses. Changing the type in
 * the combo box re-runs the same show/hide logic. The footer's save handler turns the box text
 * into a Reward through the parse and validate helpers, hands it to the repository and raises
 * Saved. Any exception along that path becomes the footer's error message, and the form keeps what
 * was typed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Dormetor.Data;
using Dormetor.Domain;

namespace Dormetor.Admin
{
    public partial class RewardEditView : UserControl
    {
        /// <summary>
        /// The combo box offers exactly these strings, and both UpdateTypeVisibility and
        /// BuildReward switch on the same literals, so renaming or adding a type means changing
        /// every matching case label. FreeItem and FreeItemFromCategory have no case in
        /// BuildReward, so neither of them reads any type-specific value.
        /// </summary>
        private static readonly string[] WorkingRewardTypes = ["PercentageDiscount", "FixedDollarDiscount", "FreeItem", "FreeItemFromCategory", "BuyXGetYPoints"];

        /// <summary>
        /// Created with the control from the shared connection string and used only by Footer_Save.
        /// </summary>
        private readonly RewardRepository _repository = new RewardRepository(AppConnection.ConnectionString);
        /// <summary>
        /// The reward passed to BeginEdit. BuildReward checks it to pick between Reward.Create for
        /// a new reward and Reward.Restore for an existing one.
        /// </summary>
        private Reward? _existing;

        public RewardEditView()
        {
            InitializeComponent();
            // The list is filled before the rows are hidden, so a fresh control shows the type
            // hint with no type selected.
            RewardTypeBox.ItemsSource = WorkingRewardTypes;
            ResetTypeSpecificVisibility();
        }

        /// <summary>
        /// Raised only after the repository's Save returns without throwing.
        /// </summary>
        public event EventHandler? Saved;

        /// <summary>
        /// Raised from the footer's cancel button. Nothing in the form changes first.
        /// </summary>
        public event EventHandler? Cancelled;

        /// <summary>
        /// Call this each time the editor opens. It replaces _existing and clears every field, so
        /// nothing from an earlier edit carries over.
        /// </summary>
        public void BeginEdit(Reward? existing)
        {
            _existing = existing;
            // The reset also sets the type selection to null, so the assignment below always
            // counts as a change and raises SelectionChanged.
            ResetEditor();

            // Users without full access can open this read-only. Saving is a full-access operation.
            Footer.SaveEnabled = AdminSession.HasFull(FeatureKey.Rewards);

            if (existing is null)
            {
                HeaderText.Text = "New reward";
                // Index 0 is PercentageDiscount, so a new reward starts with the percentage rows
                // showing.
                RewardTypeBox.SelectedIndex = 0;
                IsEnabledBox.IsChecked = true;
            }
            else
            {
                HeaderText.Text = "Reward - " + existing.Name;
                // Fills the boxes from the stored reward. The header above uses its name as it is.
                LoadReward(existing);
            }

            // The advanced panel starts collapsed; only the fields relevant to the
            // selected reward type are shown.
            UpdateTypeVisibility();
        }

        /// <summary>
        /// Puts the form back to its blank state: all boxes empty, enabled checked, stackable
        /// unchecked, no type selected, advanced panel collapsed with the collapsed arrow glyph.
        /// </summary>
        private void ResetEditor()
        {
            Footer.ErrorMessage = string.Empty;
            AdvancedPanel.Visibility = Visibility.Collapsed;
            AdvancedToggleButton.Content = "▶  Advanced options";

            NameBox.Clear();
            PointsRequiredBox.Clear();
            PercentValueBox.Clear();
            DollarValueBox.Clear();
            MaximumDiscountValueBox.Clear();
            BuyQuantityBox.Clear();
            GetQuantityBox.Clear();
            RewardProductIdsBox.Clear();
            EligibleProductIdsBox.Clear();
            EligibleDepartmentIdsBox.Clear();
            EligibleCategoryIdsBox.Clear();
            MinimumPurchaseAmountBox.Clear();
            UsageLimitPerMemberBox.Clear();
            UsageLimitGlobalBox.Clear();
            UsageLimitPerDayBox.Clear();
            ActiveFromBox.Clear();
            ActiveToBox.Clear();
            ExpirationDateBox.Clear();
            StackingGroupBox.Clear();
            IsEnabledBox.IsChecked = true;
            IsStackableBox.IsChecked = false;
            RewardTypeBox.SelectedItem = null;
        }

        private void LoadReward(Reward reward)
        {
            NameBox.Text = reward.Name;
            // Assigning SelectedItem raises SelectionChanged if the type is in the list. An
            // unknown type leaves the selection null, as ResetEditor left it.
            RewardTypeBox.SelectedItem = reward.RewardType;
            // Numbers are written with the invariant culture, so a decimal shows with a '.'
            // separator whatever the machine's culture is.
            PointsRequiredBox.Text = reward.PointsRequired.ToString(CultureInfo.InvariantCulture);
            PercentValueBox.Text = reward.PercentValue?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            DollarValueBox.Text = reward.DollarValue?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            MaximumDiscountValueBox.Text = reward.MaximumDiscountValue?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            BuyQuantityBox.Text = reward.BuyQuantity?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            GetQuantityBox.Text = reward.GetQuantity?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            MinimumPurchaseAmountBox.Text = reward.MinimumPurchaseAmount?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            UsageLimitPerMemberBox.Text = reward.UsageLimitPerMember?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            UsageLimitGlobalBox.Text = reward.UsageLimitGlobal?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            UsageLimitPerDayBox.Text = reward.UsageLimitPerDay?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            // Only the date part is shown, and the time and offset are dropped. On save the time
            // of day comes again from ParseOptionalDate's endOfDay flag.
            ActiveFromBox.Text = reward.ActiveFrom?.ToString("yyyy-MM-dd") ?? string.Empty;
            ActiveToBox.Text = reward.ActiveTo?.ToString("yyyy-MM-dd") ?? string.Empty;
            ExpirationDateBox.Text = reward.ExpirationDate?.ToString("yyyy-MM-dd") ?? string.Empty;
            // Id lists are shown comma-separated. Browse hands this same text to the picker as
            // existingIdsCsv.
            RewardProductIdsBox.Text = string.Join(", ", reward.RewardProductIds);
            EligibleProductIdsBox.Text = string.Join(", ", reward.EligibleProductIds);
            EligibleDepartmentIdsBox.Text = string.Join(", ", reward.EligibleDepartmentIds);
            EligibleCategoryIdsBox.Text = string.Join(", ", reward.EligibleCategoryIds);
            IsStackableBox.IsChecked = reward.IsStackable;
            StackingGroupBox.Text = reward.StackingGroup ?? string.Empty;
            IsEnabledBox.IsChecked = reward.IsEnabled;
        }

        private void RewardTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateTypeVisibility();
        }

        /// <summary>
        /// Hides every type row first and then shows the rows for the selected type. A null
        /// selection or an unknown string falls to the default hint. Hiding a row does not clear
        /// its box.
        /// </summary>
        private void UpdateTypeVisibility()
        {
            var selectedType = RewardTypeBox.SelectedItem as string;
            HideAllTypeFields();

            switch (selectedType)
            {
                case "PercentageDiscount":
                    PercentValueRow.Visibility = Visibility.Visible;
                    MaximumDiscountValueRow.Visibility = Visibility.Visible;
                    // The eligibility row is shown for every type except FreeItem. FreeItem shows
                    // the reward-products row instead.
                    EligibleScopeRow.Visibility = Visibility.Visible;
                    TypeHintText.Text = "Percentage discount applied to eligible items. Leave eligibility blank to apply to the whole transaction.";
                    break;

                case "FixedDollarDiscount":
                    DollarValueRow.Visibility = Visibility.Visible;
                    MaximumDiscountValueRow.Visibility = Visibility.Visible;
                    EligibleScopeRow.Visibility = Visibility.Visible;
                    TypeHintText.Text = "Fixed dollar amount taken off eligible items. Leave eligibility blank to apply to the whole transaction.";
                    break;

                case "FreeItem":
                    RewardProductIdsRow.Visibility = Visibility.Visible;
                    TypeHintText.Text = "Makes the selected product(s) free when the member redeems this reward.";
                    break;

                case "FreeItemFromCategory":
                    EligibleScopeRow.Visibility = Visibility.Visible;
                    TypeHintText.Text = "Makes the cheapest eligible item in the selected categories free.";
                    break;

                case "BuyXGetYPoints":
                    BuyGetRow.Visibility = Visibility.Visible;
                    EligibleScopeRow.Visibility = Visibility.Visible;
                    TypeHintText.Text = "Buy X items and receive Y items free. Leave eligibility blank to use the entire transaction.";
                    break;

                default:
                    TypeHintText.Text = "Select a reward type to configure its details.";
                    break;
            }
        }

        /// <summary>
        /// Collapses only the six type-specific rows. It leaves the hint text and the advanced
        /// panel as they are.
        /// </summary>
        private void HideAllTypeFields()
        {
            PercentValueRow.Visibility = Visibility.Collapsed;
            DollarValueRow.Visibility = Visibility.Collapsed;
            MaximumDiscountValueRow.Visibility = Visibility.Collapsed;
            BuyGetRow.Visibility = Visibility.Collapsed;
            RewardProductIdsRow.Visibility = Visibility.Collapsed;
            EligibleScopeRow.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Used only by the constructor. BeginEdit relies on UpdateTypeVisibility instead.
        /// </summary>
        private void ResetTypeSpecificVisibility()
        {
            HideAllTypeFields();
            TypeHintText.Text = "Select a reward type to configure its details.";
        }

        private void AdvancedToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // The new state comes from the panel's current visibility, so every click flips it,
            // and the arrow glyph follows.
            var show = AdvancedPanel.Visibility != Visibility.Visible;
            AdvancedPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            AdvancedToggleButton.Content = show ? "▼  Advanced options" : "▶  Advanced options";
        }

        /// <summary>
        /// Save flow: check access, build, persist, notify. A failure at any step stops the flow
        /// before Saved is raised.
        /// </summary>
        private void Footer_Save(object sender, RoutedEventArgs e)
        {
            // Guard against read-only sessions.
            if (!AdminSession.RequireFull(FeatureKey.Rewards))
            {
                return;
            }

            // Validation helpers throw ArgumentException, ArgumentOutOfRangeException or
            // FormatException. Those, and anything the repository throws, are all caught here, and
            // the message is shown to the user.
            try
            {
                Footer.ErrorMessage = string.Empty;
                var reward = BuildReward();
                _repository.Save(reward);
                Saved?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Footer.ErrorMessage = ex.Message;
            }
        }

        private void Footer_Cancel(object sender, RoutedEventArgs e)
        {
            Cancelled?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reads and checks the fields in a fixed order, so the first failing field decides which
        /// error the user sees. The points text is parsed before ValidateBasic runs, so a blank
        /// name with non-numeric points reports the points error first.
        /// </summary>
        private Reward BuildReward()
        {
            var name = NameBox.Text.Trim();
            // The selection is null when nothing is chosen, or when LoadReward met a type that is
            // not in the list. That raises the required-type error.
            var rewardType = (RewardTypeBox.SelectedItem as string) ?? throw new ArgumentException("Reward type is required.");
            // "12" gives 12. Blank, "12.5" or a value past int range throws "Points Required must
            // be a whole number."
            var pointsRequired = ParseRequiredInt(PointsRequiredBox.Text, "Points Required");

            ValidateBasic(name, rewardType, pointsRequired);

            // Reward-type-specific values. Only the fields for the selected type are
            // read; the others stay null.
            decimal? percentValue = null;
            decimal? dollarValue = null;
            decimal? maximumDiscountValue = null;
            int? buyQuantity = null;
            int? getQuantity = null;

            // Values for types with no case here stay null. A stored percent or dollar value is
            // therefore dropped when an existing reward is switched to another type.
            switch (rewardType)
            {
                case "PercentageDiscount":
                    percentValue = ParseOptionalDecimal(PercentValueBox.Text);
                    maximumDiscountValue = ParseOptionalDecimal(MaximumDiscountValueBox.Text);
                    ValidatePercentage(percentValue);
                    // The maximum is optional and checked only when entered. For example, 0 is
                    // rejected and 5 is accepted.
                    ValidatePositive(maximumDiscountValue, "Maximum discount value");
                    break;

                case "FixedDollarDiscount":
                    dollarValue = ParseOptionalDecimal(DollarValueBox.Text);
                    maximumDiscountValue = ParseOptionalDecimal(MaximumDiscountValueBox.Text);
                    ValidatePositive(dollarValue, "Dollar value");
                    ValidatePositive(maximumDiscountValue, "Maximum discount value");
                    break;

                case "BuyXGetYPoints":
                    buyQuantity = ParseOptionalInt(BuyQuantityBox.Text);
                    getQuantity = ParseOptionalInt(GetQuantityBox.Text);
                    ValidateBuyGet(buyQuantity, getQuantity);
                    break;
            }

            // Zero is allowed here, unlike the usage limits, which must be positive when given.
            var minimumPurchaseAmount = ParseOptionalDecimal(MinimumPurchaseAmountBox.Text);
            ValidateNonNegative(minimumPurchaseAmount, "Minimum purchase amount");

            var usageLimitPerMember = ParseOptionalInt(UsageLimitPerMemberBox.Text);
            var usageLimitGlobal = ParseOptionalInt(UsageLimitGlobalBox.Text);
            var usageLimitPerDay = ParseOptionalInt(UsageLimitPerDayBox.Text);
            // For example, entering 0 as the per-day limit throws "Usage limit per day must be
            // positive." A blank leaves the limit null.
            ValidatePositive(usageLimitPerMember, "Usage limit per member");
            ValidatePositive(usageLimitGlobal, "Global usage limit");
            ValidatePositive(usageLimitPerDay, "Usage limit per day");

            // The start date is parsed with endOfDay false, while the end date and expiration use
            // true. FormParse.Date's handling of that flag sets the time each bound gets.
            var activeFrom = ParseOptionalDate(ActiveFromBox.Text, endOfDay: false);
            var activeTo = ParseOptionalDate(ActiveToBox.Text, endOfDay: true);
            var expirationDate = ParseOptionalDate(ExpirationDateBox.Text, endOfDay: true);

            Reward reward;
            if (_existing is null)
            {
                // A new reward starts from Create, and each optional setting is applied only when
                // it has a value. Blank fields keep whatever Create leaves.
                reward = Reward.Create(name, rewardType, pointsRequired);
                if (percentValue is not null) reward = reward.WithPercentValue(percentValue.Value);
                if (dollarValue is not null) reward = reward.WithDollarValue(dollarValue.Value);
                if (maximumDiscountValue is not null) reward = reward.WithMaximumDiscountValue(maximumDiscountValue.Value);
                // ValidateBuyGet has already ensured that both values are set or both are null, so
                // this check only skips the blank case.
                if (buyQuantity is not null && getQuantity is not null) reward = reward.WithBuyXGetY(buyQuantity.Value, getQuantity.Value);
                if (minimumPurchaseAmount is not null) reward = reward.WithMinimumPurchaseAmount(minimumPurchaseAmount.Value);
                // One call sets all three limits and passes null for the blank ones, so any single
                // entered limit triggers it.
                if (usageLimitPerMember is not null || usageLimitGlobal is not null || usageLimitPerDay is not null) reward = reward.WithUsageLimits(usageLimitPerMember, usageLimitGlobal, usageLimitPerDay);
                if (expirationDate is not null) reward = reward.WithExpirationDate(expirationDate.Value);
                if (activeFrom is not null || activeTo is not null) reward = reward.WithActiveWindow(activeFrom, activeTo);
            }
            else
            {
                // An existing reward is rebuilt with its Id and every value read above, including
                // nulls for blank fields.
                reward = ReplaceEditableFields(_existing, name, rewardType, pointsRequired, percentValue, dollarValue, maximumDiscountValue, buyQuantity, getQuantity, minimumPurchaseAmount, usageLimitPerMember, usageLimitGlobal, usageLimitPerDay, expirationDate, activeFrom, activeTo);
            }

            // Apply scope/product mapping and stacking settings through the With* helpers.
            reward = reward.WithEligibleProducts(FormParse.SplitIds(EligibleProductIdsBox.Text));
            reward = reward.WithEligibleDepartments(FormParse.SplitIds(EligibleDepartmentIdsBox.Text));
            reward = reward.WithEligibleCategories(FormParse.SplitIds(EligibleCategoryIdsBox.Text));
            // Reward products are read only for FreeItem, the one type that shows their box.
            reward = reward.WithRewardProducts(rewardType == "FreeItem" ? FormParse.SplitIds(RewardProductIdsBox.Text) : []);

            // A blank or whitespace-only group is stored as null. Any other text is trimmed.
            var stackingGroup = string.IsNullOrWhiteSpace(StackingGroupBox.Text) ? null : StackingGroupBox.Text.Trim();
            // A null IsChecked, the indeterminate state, counts as not stackable.
            reward = reward.WithStacking(IsStackableBox.IsChecked ?? false, stackingGroup);

            // ?? binds tighter than ?:, so this reads as (IsChecked ?? false) ? Enable : Disable,
            // and an indeterminate box disables the reward.
            reward = IsEnabledBox.IsChecked ?? false ? reward.Enable() : reward.Disable();
            return reward;
        }

        private static void ValidateBasic(string name, string rewardType, int pointsRequired)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Reward name is required.");
            }

            // Only reachable with whitespace text, since BuildReward throws on a null type before
            // calling here.
            if (string.IsNullOrWhiteSpace(rewardType))
            {
                throw new ArgumentException("Reward type is required.");
            }

            // Zero and negative costs are both rejected. "-5" parses as an int in ParseRequiredInt
            // and fails here.
            if (pointsRequired <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(pointsRequired), "Points required must be positive.");
            }
        }

        /// <summary>
        /// Blank is allowed. Otherwise the range is (0, 100]: 0 fails, 100 passes and 100.5 fails.
        /// </summary>
        private static void ValidatePercentage(decimal? value)
        {
            if (value is null)
            {
                return;
            }

            if (value.Value <= 0 || value.Value > 100)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Percent value must be greater than 0 and no more than 100.");
            }
        }

        private static void ValidatePositive(decimal? value, string fieldName)
        {
            if (value is not null && value.Value <= 0)
            {
                throw new ArgumentOutOfRangeException(fieldName, fieldName + " must be positive.");
            }
        }

        /// <summary>
        /// The int overload of the same rule, used for usage limits and buy/get quantities.
        /// </summary>
        private static void ValidatePositive(int? value, string fieldName)
        {
            if (value is not null && value.Value <= 0)
            {
                throw new ArgumentOutOfRangeException(fieldName, fieldName + " must be positive.");
            }
        }

        private static void ValidateNonNegative(decimal? value, string fieldName)
        {
            if (value is not null && value.Value < 0)
            {
                throw new ArgumentOutOfRangeException(fieldName, fieldName + " cannot be negative.");
            }
        }

        /// <summary>
        /// Buy 2 with get blank fails the pairing check. Buy 2 with get 1 passes. Buy 0 with get 1
        /// passes the pairing but fails the positive check.
        /// </summary>
        private static void ValidateBuyGet(int? buyQuantity, int? getQuantity)
        {
            if (buyQuantity.HasValue != getQuantity.HasValue)
            {
                throw new ArgumentException("Buy Quantity and Get Quantity must both be set, or both left blank.");
            }

            ValidatePositive(buyQuantity, "Buy quantity");
            ValidatePositive(getQuantity, "Get quantity");
        }

        // When editing an existing reward, rebuild it from its persisted state and replace the
        // editable fields. Keeps the existing Id, enabled flag, stacking and eligibility lists,
        // which a fresh Reward.Create would otherwise wipe out.
        private static Reward ReplaceEditableFields(
            Reward existing,
            string name,
            string rewardType,
            int pointsRequired,
            decimal? percentValue,
            decimal? dollarValue,
            decimal? maximumDiscountValue,
            int? buyQuantity,
            int? getQuantity,
            decimal? minimumPurchaseAmount,
            int? usageLimitPerMember,
            int? usageLimitGlobal,
            int? usageLimitPerDay,
            DateTimeOffset? expirationDate,
            DateTimeOffset? activeFrom,
            DateTimeOffset? activeTo)
        {
            // Arguments go to Restore by position, so this order must match Restore's parameter
            // list. Swapping two values of the same type, such as the three usage limits, would
            // still compile.
            return Reward.Restore(
                existing.Id,
                name,
                rewardType,
                pointsRequired,
                existing.IsEnabled,
                percentValue,
                dollarValue,
                expirationDate,
                activeFrom,
                activeTo,
                existing.IsStackable,
                existing.StackingGroup,
                existing.EligibleProductIds,
                existing.EligibleDepartmentIds,
                existing.EligibleCategoryIds,
                existing.RewardProductIds,
                maximumDiscountValue,
                buyQuantity,
                getQuantity,
                minimumPurchaseAmount,
                usageLimitPerMember,
                usageLimitGlobal,
                usageLimitPerDay);
        }

        private void BrowseEligibleProducts_Click(object sender, RoutedEventArgs e)
        {
            // Eligible products and reward products both open the picker for CatalogKind.Item and
            // differ only in the target box.
            Browse(EligibleProductIdsBox, CatalogKind.Item);
        }

        private void BrowseEligibleDepartments_Click(object sender, RoutedEventArgs e)
        {
            Browse(EligibleDepartmentIdsBox, CatalogKind.Department);
        }

        private void BrowseEligibleCategories_Click(object sender, RoutedEventArgs e)
        {
            Browse(EligibleCategoryIdsBox, CatalogKind.Category);
        }

        private void BrowseRewardProducts_Click(object sender, RoutedEventArgs e)
        {
            Browse(RewardProductIdsBox, CatalogKind.Item);
        }

        /// <summary>
        /// Opens a modal multi-select picker over this control's window and passes in the box's
        /// current ids. The box is overwritten only when the dialog returns true, so cancelling
        /// keeps the old text.
        /// </summary>
        private void Browse(TextBox targetBox, CatalogKind kind)
        {
            var dialog = new CatalogPickerWindow(kind, multiSelect: true, existingIdsCsv: targetBox.Text)
            {
                Owner = Window.GetWindow(this),
            };

            if (dialog.ShowDialog() == true)
            {
                targetBox.Text = dialog.ResultIds;
            }
        }

        private static int ParseRequiredInt(string text, string fieldName)
        {
            // NumberStyles.Integer allows surrounding whitespace and a leading sign, but no
            // thousands separators or decimals.
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }

            throw new FormatException(fieldName + " must be a whole number.");
        }

        /// <summary>
        /// Blank handling and parsing happen in FormParse.Int. This only supplies an exception
        /// factory whose message quotes the text but not the field name.
        /// </summary>
        private static int? ParseOptionalInt(string text)
        {
            return FormParse.Int(text, () => new FormatException("'" + text + "' must be a whole number."));
        }

        /// <summary>
        /// Same pattern as ParseOptionalInt, for decimal fields such as percent, dollar, maximum
        /// discount and minimum purchase.
        /// </summary>
        private static decimal? ParseOptionalDecimal(string text)
        {
            return FormParse.Decimal(text, () => new FormatException("'" + text + "' must be a valid number."));
        }

        /// <summary>
        /// The endOfDay flag is passed through unchanged. The error message names the expected
        /// yyyy-MM-dd form that LoadReward also writes.
        /// </summary>
        private static DateTimeOffset? ParseOptionalDate(string text, bool endOfDay)
        {
            return FormParse.Date(text, endOfDay,
                () => new FormatException("Date must be in yyyy-MM-dd form, e.g. 2026-07-31. Got: '" + text + "'"));
        }
    }
}
