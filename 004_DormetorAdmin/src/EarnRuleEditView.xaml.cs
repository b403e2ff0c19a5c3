/*
 * A form for creating or editing one earn rule: a base earning rate or a bonus with a scope and
 * time window. BeginEdit loads a rule, or defaults when given null, into the inputs and remembers
 * the original in _existing. The selection handlers show only the panels that apply to the chosen
 * types. On save, the permission check runs, then BuildRule validates the inputs into an EarnRule,
 * then a confirmation prompt for base rates, then the repository save, then the Saved event. Any
 * exception along that path becomes the footer's error message.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Dormetor.Data;
using Dormetor.Domain;

namespace Dormetor.Admin
{
    public partial class EarnRuleEditView : UserControl
    {
        /// <summary>
        /// Accepts one- or two-digit 24-hour times with optional seconds and up to seven optional
        /// fractional digits, such as "9:05", "09:05:30" or "16:00:30.25". The colons and dot must
        /// be escaped in TimeSpan custom formats. Every string FormatTimeOfDay produces matches one
        /// of these, so a loaded time parses back unchanged.
        /// </summary>
        private static readonly string[] TimeOfDayFormats =
        {
            @"h\:mm", @"hh\:mm", @"h\:mm\:ss", @"hh\:mm\:ss",
            @"h\:mm\:ss\.FFFFFFF", @"hh\:mm\:ss\.FFFFFFF"
        };

        /// <summary>
        /// Built once per view from the shared connection string. Footer_Save uses it only after
        /// validation and confirmation succeed.
        /// </summary>
        private readonly EarnRuleRepository _repository =
            new EarnRuleRepository(AppConnection.ConnectionString);
        /// <summary>
        /// Null while creating a new rule. It decides whether BuildRule reuses an id or makes a new
        /// one, and whether disabling a base rate needs confirming.
        /// </summary>
        private EarnRule? _existing;

        public EarnRuleEditView()
        {
            InitializeComponent();
            // The combo boxes hold boxed enum values, which is why the handlers and BuildRule can
            // cast SelectedItem straight to a nullable enum.
            RuleTypeBox.ItemsSource = Enum.GetValues(typeof(EarnRuleType));
            BonusTypeBox.ItemsSource = Enum.GetValues(typeof(EarnBonusType));
            ScopeTypeBox.ItemsSource = Enum.GetValues(typeof(EarnScopeType));
            TimeWindowTypeBox.ItemsSource = Enum.GetValues(typeof(EarnTimeWindowType));
            RecurringDayOfWeekBox.ItemsSource = Enum.GetValues(typeof(DayOfWeek));
        }

        public event EventHandler Saved;
        public event EventHandler Cancelled;

        /// <summary>
        /// Pass null to start a new rule. Every input is reset in both branches, so nothing typed
        /// during an earlier edit carries over into this one.
        /// </summary>
        public void BeginEdit(EarnRule existing)
        {
            _existing = existing;
            Footer.ErrorMessage = "";
            // Users without full EarnRules access can still open and view the rule, but the Save
            // button starts disabled.
            Footer.SaveEnabled = AdminSession.HasFull(FeatureKey.EarnRules);
            if (existing is null)
            {
                HeaderText.Text = "New earn rule";
                NameBox.Text = "";
                RuleTypeBox.SelectedItem = EarnRuleType.BaseRate;
                BonusTypeBox.SelectedItem = EarnBonusType.Multiplier;
                ScopeTypeBox.SelectedItem = EarnScopeType.Global;
                TimeWindowTypeBox.SelectedItem = EarnTimeWindowType.Always;
                IsEnabledBox.IsChecked = true;
                DollarsPerPointBox.Text = "";
                ExpirationMonthsBox.Text = "";
                BonusMultiplierBox.Text = "";
                FlatPointsPerUnitBox.Text = "";
                ScopeIdBox.Text = "";
                // Clearing the selection makes BuildRule fail the recurring weekly check until a
                // day is chosen.
                RecurringDayOfWeekBox.SelectedItem = null;
                RecurringStartTimeBox.Text = "";
                RecurringEndTimeBox.Text = "";
                DateRangeStartBox.Text = "";
                DateRangeEndBox.Text = "";
            }
            else
            {
                HeaderText.Text = $"Earn rule - {existing.Name}";
                NameBox.Text = existing.Name;
                RuleTypeBox.SelectedItem = existing.RuleType;
                IsEnabledBox.IsChecked = existing.IsEnabled;
                // Numbers are written with the invariant culture, so a decimal always shows a dot
                // separator whatever the machine's locale.
                DollarsPerPointBox.Text = existing.DollarsPerPoint?.ToString(CultureInfo.InvariantCulture) ?? "";
                ExpirationMonthsBox.Text = existing.ExpirationMonths?.ToString(CultureInfo.InvariantCulture) ?? "";
                BonusTypeBox.SelectedItem = existing.BonusType;
                BonusMultiplierBox.Text = existing.BonusMultiplier?.ToString(CultureInfo.InvariantCulture) ?? "";
                FlatPointsPerUnitBox.Text = existing.FlatPointsPerUnit?.ToString(CultureInfo.InvariantCulture) ?? "";
                ScopeTypeBox.SelectedItem = existing.ScopeType;
                ScopeIdBox.Text = existing.ScopeId ?? "";
                TimeWindowTypeBox.SelectedItem = existing.TimeWindowType;
                // A null RecurringDayOfWeek boxes to null and leaves no day selected.
                RecurringDayOfWeekBox.SelectedItem = existing.RecurringDayOfWeek;
                RecurringStartTimeBox.Text = FormatTimeOfDay(existing.RecurringStartTime);
                RecurringEndTimeBox.Text = FormatTimeOfDay(existing.RecurringEndTime);
                // Dates are shown in the same yyyy-MM-dd form that ParseOptionalDate asks for in
                // its error message.
                DateRangeStartBox.Text = existing.DateRangeStart?
                    .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
                DateRangeEndBox.Text = existing.DateRangeEnd?
                    .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
            }
            // Called once after every selection is in place, because the selection handlers may
            // fire while only some boxes have been set.
            UpdatePanelVisibility();
        }

        /// <summary>
        /// Each of the four handlers recomputes every panel, not just the one tied to its own box.
        /// </summary>
        private void RuleTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePanelVisibility();
        private void BonusTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePanelVisibility();
        private void ScopeTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePanelVisibility();
        private void TimeWindowTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePanelVisibility();

        private void UpdatePanelVisibility()
        {
            // Returns early on calls that arrive before the XAML has finished loading, when the
            // panels it touches may not exist yet.
            if (!IsInitialized)
            {
                return;
            }

            // With no rule type selected the cast gives null, the comparison is false, and the
            // bonus panel shows.
            var baseRateSelected = (EarnRuleType?)RuleTypeBox.SelectedItem == EarnRuleType.BaseRate;
            BaseRatePanel.Visibility = baseRateSelected ? Visibility.Visible : Visibility.Collapsed;
            BonusPanel.Visibility = baseRateSelected ? Visibility.Collapsed : Visibility.Visible;

            // When no bonus type is selected, the flat points fields are shown rather than the
            // multiplier.
            var multiplierSelected = (EarnBonusType?)BonusTypeBox.SelectedItem == EarnBonusType.Multiplier;
            BonusMultiplierLabel.Visibility = multiplierSelected ? Visibility.Visible : Visibility.Collapsed;
            BonusMultiplierBox.Visibility = multiplierSelected ? Visibility.Visible : Visibility.Collapsed;
            FlatPointsPerUnitLabel.Visibility = multiplierSelected ? Visibility.Collapsed : Visibility.Visible;
            FlatPointsPerUnitBox.Visibility = multiplierSelected ? Visibility.Collapsed : Visibility.Visible;

            // The scope id is shown only for a selected scope other than Global. A null scope
            // hides it, as Global does.
            var scopeNeedsId = (EarnScopeType?)ScopeTypeBox.SelectedItem is not null
                               and not EarnScopeType.Global;
            ScopeIdLabel.Visibility = scopeNeedsId ? Visibility.Visible : Visibility.Collapsed;
            ScopeIdPanel.Visibility = scopeNeedsId ? Visibility.Visible : Visibility.Collapsed;

            // Any window kind other than RecurringWeekly or DateRange, such as Always or none,
            // hides both panels.
            var timeWindow = (EarnTimeWindowType?)TimeWindowTypeBox.SelectedItem;
            RecurringWeeklyPanel.Visibility = timeWindow == EarnTimeWindowType.RecurringWeekly
                ? Visibility.Visible
                : Visibility.Collapsed;
            DateRangePanel.Visibility = timeWindow == EarnTimeWindowType.DateRange
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void Footer_Save(object sender, RoutedEventArgs e)
        {
            // Save is disabled in BeginEdit for users without full EarnRules access, but the check
            // is repeated here at the moment of saving.
            if (!AdminSession.RequireFull(FeatureKey.EarnRules))
            {
                return;
            }
            // The steps run in order and stop at the first exception or cancelled prompt. Saved is
            // raised only after the repository call returns, so listeners never see an unsaved
            // rule.
            try
            {
                var rule = BuildRule();
                if (!ConfirmBaseRateConsequences(rule))
                {
                    return;
                }
                _repository.Save(rule);
                Saved?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // Validation messages from BuildRule and the parse helpers, and any failure from
                // the repository, end up here, and the form stays open.
                Footer.ErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Raises the event only. Inputs and _existing are left as they are until the next
        /// BeginEdit.
        /// </summary>
        private void Footer_Cancel(object sender, RoutedEventArgs e)
            => Cancelled?.Invoke(this, EventArgs.Empty);

        private void BrowseScopeId_Click(object sender, RoutedEventArgs e)
        {
            // Only the Item, Department and Category scopes map to a catalog kind. Global or no
            // selection gives null and shows the hint instead.
            var kind = (EarnScopeType?)ScopeTypeBox.SelectedItem switch
            {
                EarnScopeType.Item => (CatalogKind?)CatalogKind.Item,
                EarnScopeType.Department => CatalogKind.Department,
                EarnScopeType.Category => CatalogKind.Category,
                _ => null
            };
            if (kind is null)
            {
                MessageBox.Show(
                    "Choose a Scope of Item, Department, or Category first.",
                    "DORMETOR Admin", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Opens a single-select picker that is given the current scope id text, owned by the
            // window hosting this control.
            var picker = new CatalogPickerWindow(kind.Value, multiSelect: false, ScopeIdBox.Text)
            {
                Owner = Window.GetWindow(this)
            };
            // ShowDialog returns a nullable bool. Only an explicit true replaces the id, so
            // closing or cancelling the picker keeps what was typed.
            if (picker.ShowDialog() == true)
            {
                ScopeIdBox.Text = picker.ResultIds;
            }
        }

        /// <summary>
        /// Returns true to go ahead with saving. Bonus rules never prompt.
        /// </summary>
        private bool ConfirmBaseRateConsequences(EarnRule rule)
        {
            if (rule.RuleType != EarnRuleType.BaseRate)
            {
                return true;
            }
            string message;
            if (!rule.IsEnabled)
            {
                // A new rule, or one that was already disabled, can be saved disabled without a
                // prompt. The null-conditional makes a new rule compare as not enabled.
                if (_existing?.IsEnabled != true)
                {
                    return true;
                }
                message = $"Save \"{rule.Name}\" as DISABLED?\n\n"
                          + "This is the store's base earning rate. Disabling it stops ALL points earning "
                          + "until another base rate is enabled.";
            }
            else
            {
                // This prompt appears for every enabled base rate, including re-saving one that
                // was already active.
                message = $"Save \"{rule.Name}\" as the store's active base earning rate?\n\n"
                          + "Enabling it will automatically disable whichever base rate is currently active.";
            }
            // Only OK continues; Cancel or closing the box aborts the save without any error
            // message.
            return MessageBox.Show(message, "DORMETOR Admin",
                       MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
        }

        /// <summary>
        /// Throws at the first invalid input, so the footer shows one message at a time. Fields for
        /// sections that don't apply stay null: a base rate carries no bonus, scope or window
        /// values, and a bonus rule has no dollars per point or expiration.
        /// </summary>
        private EarnRule BuildRule()
        {
            var name = NameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Earn rule name is required.", nameof(name));
            }
            // A null SelectedItem casts to a null EarnRuleType?, which is caught here rather than
            // by the later .Value.
            var selectedRuleType = (EarnRuleType?)RuleTypeBox.SelectedItem;
            if (selectedRuleType is null)
            {
                throw new ArgumentException("Rule Type is required.", nameof(selectedRuleType));
            }
            var ruleType = selectedRuleType.Value;
            var isEnabled = IsEnabledBox.IsChecked == true;

            decimal? dollarsPerPoint = null;
            int? expirationMonths = null;
            EarnBonusType? bonusType = null;
            decimal? bonusMultiplier = null;
            int? flatPointsPerUnit = null;
            EarnScopeType? scopeType = null;
            string? scopeId = null;
            EarnTimeWindowType? timeWindowType = null;
            DayOfWeek? recurringDayOfWeek = null;
            TimeSpan? recurringStartTime = null;
            TimeSpan? recurringEndTime = null;
            DateTimeOffset? dateRangeStart = null;
            DateTimeOffset? dateRangeEnd = null;

            if (ruleType == EarnRuleType.BaseRate)
            {
                dollarsPerPoint = ParseOptionalDecimal(DollarsPerPointBox.Text, "Dollars Per Point");
                expirationMonths = ParseOptionalInt(ExpirationMonthsBox.Text, "Expiration (months)");
                // The rate is required for a base rate even though it is parsed as optional. For
                // example, "0" or a blank box is rejected, while "2.5" passes.
                if (dollarsPerPoint is null || dollarsPerPoint.Value <= 0m)
                {
                    throw new ArgumentOutOfRangeException(nameof(dollarsPerPoint),
                        dollarsPerPoint, "Dollars per point must be positive.");
                }
                // A blank expiration is allowed and stays null. Any value entered must be at least
                // 1.
                if (expirationMonths is not null && expirationMonths.Value <= 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(expirationMonths),
                        expirationMonths, "Expiration months must be positive when set.");
                }
            }
            else
            {
                bonusType = (EarnBonusType?)BonusTypeBox.SelectedItem
                            ?? throw new ArgumentException("Bonus Type is required for a Bonus rule.", nameof(bonusType));
                if (bonusType == EarnBonusType.Multiplier)
                {
                    bonusMultiplier = ParseOptionalDecimal(BonusMultiplierBox.Text, "Multiplier");
                    // The multiplier must be strictly above 1: "1" is rejected, "1.5" is accepted.
                    if (bonusMultiplier is null || bonusMultiplier.Value <= 1m)
                    {
                        throw new ArgumentOutOfRangeException(nameof(bonusMultiplier),
                            bonusMultiplier, "Bonus multiplier must be greater than 1.");
                    }
                }
                else
                {
                    flatPointsPerUnit = ParseOptionalInt(FlatPointsPerUnitBox.Text, "Flat Points Per Unit");
                    if (flatPointsPerUnit is null || flatPointsPerUnit.Value <= 0)
                    {
                        throw new ArgumentOutOfRangeException(nameof(flatPointsPerUnit),
                            flatPointsPerUnit, "Flat points per unit must be positive.");
                    }
                }
                scopeType = (EarnScopeType?)ScopeTypeBox.SelectedItem
                            ?? throw new ArgumentException("Scope is required for a Bonus rule.", nameof(scopeType));
                // The id is trimmed and blank becomes null.
                scopeId = string.IsNullOrWhiteSpace(ScopeIdBox.Text) ? null : ScopeIdBox.Text.Trim();
                if (scopeType != EarnScopeType.Global && string.IsNullOrWhiteSpace(scopeId))
                {
                    throw new ArgumentException("Scope id is required unless scope is Global.", nameof(scopeId));
                }
                // Global discards any id left in the box, so a scope switched to Global saves
                // without a stale id.
                if (scopeType == EarnScopeType.Global)
                {
                    scopeId = null;
                }
                // The time window is not required. A null selection, or any kind not handled by
                // the two branches below, is saved as Always.
                timeWindowType = (EarnTimeWindowType?)TimeWindowTypeBox.SelectedItem;
                if (timeWindowType == EarnTimeWindowType.RecurringWeekly)
                {
                    recurringDayOfWeek = (DayOfWeek?)RecurringDayOfWeekBox.SelectedItem;
                    recurringStartTime = ParseOptionalTimeOfDay(RecurringStartTimeBox.Text, "Start Time");
                    recurringEndTime = ParseOptionalTimeOfDay(RecurringEndTimeBox.Text, "End Time");
                    if (recurringDayOfWeek is null || recurringStartTime is null || recurringEndTime is null)
                    {
                        throw new ArgumentException(
                            "Day of week, start time, and end time are all required for a recurring weekly window.");
                    }
                    // Start must come strictly before end, so equal times are rejected. A window
                    // that crosses midnight, such as 22:00 to 02:00, is also rejected.
                    if (recurringStartTime.Value >= recurringEndTime.Value)
                    {
                        throw new ArgumentException("Recurring start time must be before end time.",
                            nameof(recurringStartTime));
                    }
                }
                else if (timeWindowType == EarnTimeWindowType.DateRange)
                {
                    dateRangeStart = ParseOptionalDate(DateRangeStartBox.Text, "Date Range Start", endOfDay: false);
                    // Only the end date is parsed with endOfDay set. The start uses the start of
                    // its day.
                    dateRangeEnd = ParseOptionalDate(DateRangeEndBox.Text, "Date Range End", endOfDay: true);
                    if (dateRangeStart is null || dateRangeEnd is null)
                    {
                        throw new ArgumentException(
                            "Both start and end dates are required for a date range window.");
                    }
                    // An end that is not after the start is rejected.
                    if (dateRangeStart.Value >= dateRangeEnd.Value)
                    {
                        throw new ArgumentException("Date range start must be before end.", nameof(dateRangeStart));
                    }
                }
                else
                {
                    timeWindowType = EarnTimeWindowType.Always;
                }
            }

            // The id of the rule being edited is reused, so the saved rule keeps the same
            // identity. A new rule gets a fresh Guid.
            return EarnRule.Restore(
                _existing?.Id ?? Guid.NewGuid(),
                name, ruleType, isEnabled,
                dollarsPerPoint, expirationMonths,
                bonusType, bonusMultiplier, flatPointsPerUnit,
                scopeType, scopeId,
                timeWindowType,
                recurringDayOfWeek, recurringStartTime, recurringEndTime,
                dateRangeStart, dateRangeEnd);
        }

        // Blank -> null; unparseable -> a field-named ArgumentException; values with more than
        // 4 decimal places or an absolute value of 100000 or more are rejected.
        private static decimal? ParseOptionalDecimal(string? text, string fieldName)
        {
            // FormParse.Decimal is given a factory, so the field-named exception is only built
            // when parsing fails.
            var value = FormParse.Decimal(text, () => new ArgumentException($"{fieldName} must be a number.", fieldName));
            if (value is null)
            {
                return null;
            }
            // Rounding to 4 places changes any value with more digits. For example, 1.23456
            // becomes 1.2346 and is rejected, while 1.2345 is unchanged and passes.
            if (decimal.Round(value.Value, 4) != value.Value)
            {
                throw new ArgumentException($"{fieldName} supports at most 4 decimal places.", fieldName);
            }
            // The check uses the absolute value, so both 100000 and -100000 are rejected, and
            // 99999.9999 passes.
            if (Math.Abs(value.Value) >= 100000m)
            {
                throw new ArgumentException($"{fieldName} must be less than 100000.", fieldName);
            }
            return value;
        }

        /// <summary>
        /// Only whole-number parsing happens here. Each caller applies its own positivity rule.
        /// </summary>
        private static int? ParseOptionalInt(string? text, string fieldName)
            => FormParse.Int(text, () => new ArgumentException($"{fieldName} must be a whole number.", fieldName));

        private static TimeSpan? ParseOptionalTimeOfDay(string? text, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            // Input is trimmed first, so surrounding spaces are allowed. Any text that fits none
            // of the formats, including 12-hour forms such as "4 PM", is rejected.
            if (!TimeSpan.TryParseExact(text.Trim(), TimeOfDayFormats,
                    CultureInfo.InvariantCulture, out var value))
            {
                throw new ArgumentException(
                    $"{fieldName} must be a 24-hour time of day, e.g. 16:00.", fieldName);
            }
            // Keeps the parsed value within one day, from midnight up to but not including the
            // next midnight.
            if (value < TimeSpan.Zero || value >= TimeSpan.FromDays(1))
            {
                throw new ArgumentException($"{fieldName} must be between 00:00 and 23:59.", fieldName);
            }
            return value;
        }

        // Uses the shortest format that still shows the whole value: "hh\:mm" for whole minutes,
        // "hh\:mm\:ss" for whole seconds, otherwise the fractional seconds as well.
        private static string FormatTimeOfDay(TimeSpan? value)
        {
            if (value is null)
            {
                return "";
            }
            // For example, 16:00 becomes "16:00", 16:00:30 becomes "16:00:30", and 16:00:30.25
            // becomes "16:00:30.25", since the F specifiers drop trailing zero digits.
            var format = value.Value.Ticks % TimeSpan.TicksPerMinute == 0
                ? @"hh\:mm"
                : value.Value.Ticks % TimeSpan.TicksPerSecond == 0
                    ? @"hh\:mm\:ss"
                    : @"hh\:mm\:ss\.FFFFFFF";
            return value.Value.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Blank handling and the date arithmetic are left to FormParse.Date. This wrapper only
        /// supplies the field-named error.
        /// </summary>
        private static DateTimeOffset? ParseOptionalDate(string? text, string fieldName, bool endOfDay)
            => FormParse.Date(text, endOfDay,
                () => new ArgumentException(
                    $"{fieldName} must be a date in yyyy-MM-dd form, e.g. 2026-07-31.", fieldName));
    }
}
