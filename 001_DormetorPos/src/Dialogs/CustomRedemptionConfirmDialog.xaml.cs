/*
 * Shows a read-only summary of a points redemption and reports whether the cashier confirmed it.
 * SetSummary forwards the figures to the view model, which formats them for display, and OK or
 * Cancel closes the dialog with true or false.
 */
using RetailHero.POS.Core.Shared.BaseClasses;

namespace Dormetor.Pos.Dialogs
{
    public partial class CustomRedemptionConfirmDialog : BaseRHControl
    {
        private CustomRedemptionConfirmDialogViewModel? _viewModel;

        public CustomRedemptionConfirmDialog()
        {
            InitializeComponent();
        }

        public void SetSummary(string scopeLabel, string itemLabel, decimal valueCovered, int pointsUsed, int balanceBefore, int balanceAfter)
        {
            // The null-conditional call means a summary set before OnCreateViewModel has stored
            // the view model is dropped without error.
            _viewModel?.Initialize(scopeLabel, itemLabel, valueCovered, pointsUsed, balanceBefore, balanceAfter);
        }

        protected override RHDialogViewModelBase OnCreateViewModel()
        {
            _viewModel = new CustomRedemptionConfirmDialogViewModel();
            return _viewModel;
        }
    }

    public sealed class CustomRedemptionConfirmDialogViewModel : RHDialogViewModelBase
    {
        public string ScopeLabel { get; private set; } = string.Empty;
        public string ItemLabel { get; private set; } = string.Empty;
        public string ValueCoveredText { get; private set; } = string.Empty;
        public string PointsUsedText { get; private set; } = string.Empty;
        public string BalanceText { get; private set; } = string.Empty;

        public void Initialize(string scopeLabel, string itemLabel, decimal valueCovered, int pointsUsed, int balanceBefore, int balanceAfter)
        {
            ScopeLabel = scopeLabel;
            ItemLabel = itemLabel;
            // "C" formats using the current culture's currency symbol and decimals.
            ValueCoveredText = valueCovered.ToString("C");
            PointsUsedText = pointsUsed.ToString();
            // Worked example: a balance of 120 with 50 points used gives "120 -> 70".
            BalanceText = $"{balanceBefore} -> {balanceAfter}";
            // The setters are private and raise nothing, so each display property is announced
            // here for the bound view to refresh.
            NotifyPropertyChanged(nameof(ScopeLabel));
            NotifyPropertyChanged(nameof(ItemLabel));
            NotifyPropertyChanged(nameof(ValueCoveredText));
            NotifyPropertyChanged(nameof(PointsUsedText));
            NotifyPropertyChanged(nameof(BalanceText));
        }

        protected override void OnExecuteOkCommand(object parameter) => Close(true);
        protected override void OnExecuteCancelCommand(object parameter) => Close(false);
    }
}
