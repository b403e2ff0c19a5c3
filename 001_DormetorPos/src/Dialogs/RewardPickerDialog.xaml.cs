using System.Collections.Generic;
using System.Collections.ObjectModel;
using RetailHero.POS.Core.Shared.BaseClasses;
using Dormetor.Domain;

namespace Dormetor.Pos.Dialogs
{
    /// <summary>
    /// Lists the rewards that qualify now; the cashier picks one.
    /// </summary>
    public partial class RewardPickerDialog : BaseRHControl
    {
        private RewardPickerDialogViewModel? _viewModel;

        public RewardPickerDialog()
        {
            InitializeComponent();
        }

        /// <summary>Null when cancelled or when nothing was picked.</summary>
        public Reward? SelectedReward => _viewModel?.SelectedReward;

        /// <summary>
        /// Ignored until the view model exists; call after the dialog is created.
        /// </summary>
        public void SetChoices(IReadOnlyList<Reward> rewards)
        {
            _viewModel?.Initialize(rewards);
        }

        public void SetCustomerSummary(string summary)
        {
            if (_viewModel is not null)
            {
                _viewModel.CustomerSummary = summary;
            }
        }

        protected override RHDialogViewModelBase OnCreateViewModel()
        {
            _viewModel = new RewardPickerDialogViewModel();
            return _viewModel;
        }
    }

    public sealed class RewardPickerDialogViewModel : RHDialogViewModelBase
    {
        private string _customerSummary = string.Empty;
        private Reward? _selectedReward;

        public ObservableCollection<Reward> Rewards { get; } = new ObservableCollection<Reward>();

        public string CustomerSummary
        {
            get { return _customerSummary; }
            set { _customerSummary = value; NotifyPropertyChanged(nameof(CustomerSummary)); }
        }

        public Reward? SelectedReward
        {
            get { return _selectedReward; }
            set { _selectedReward = value; NotifyPropertyChanged(nameof(SelectedReward)); }
        }

        public void Initialize(IReadOnlyList<Reward> rewards)
        {
            Rewards.Clear();
            foreach (Reward reward in rewards) { Rewards.Add(reward); }
        }

        /// <summary>
        /// OK with nothing picked closes as accepted; the caller treats a null SelectedReward as no
        /// choice.
        /// </summary>
        protected override void OnExecuteOkCommand(object parameter) => Close(true);

        /// <summary>
        /// The pick is cleared so a cancelled dialog never reports a reward.
        /// </summary>
        protected override void OnExecuteCancelCommand(object parameter)
        {
            SelectedReward = null;
            Close(false);
        }
    }
}
