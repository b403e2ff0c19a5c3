using RetailHero.POS.Core.Shared.BaseClasses;
using RetailHero.POS.Core.Shared.Contracts.Models;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Dormetor.UnderCost.Pos.Dialogs
{
    /// <summary>
    /// Lists the reason codes an under-cost override may be given; the manager picks one.
    /// </summary>
    public partial class ReasonCodePickerDialog : BaseRHControl
    {
        private ReasonCodePickerDialogViewModel _viewModel;

        public ReasonCodePickerDialog()
        {
            InitializeComponent();
        }

        /// <summary>Null when cancelled or when nothing was picked.</summary>
        public IReasonCode SelectedReasonCode => _viewModel?.SelectedReasonCode;

        /// <summary>
        /// Ignored until the view model exists; call after Init.
        /// </summary>
        public void SetChoices(IReadOnlyList<IReasonCode> reasonCodes)
        {
            _viewModel?.Initialize(reasonCodes);
        }

        protected override RHDialogViewModelBase OnCreateViewModel()
        {
            _viewModel = new ReasonCodePickerDialogViewModel();
            return _viewModel;
        }
    }

    public sealed class ReasonCodePickerDialogViewModel : RHDialogViewModelBase
    {
        private IReasonCode _selectedReasonCode;

        public ObservableCollection<IReasonCode> ReasonCodes { get; } = new ObservableCollection<IReasonCode>();

        public IReasonCode SelectedReasonCode
        {
            get { return _selectedReasonCode; }
            set { _selectedReasonCode = value; NotifyPropertyChanged(nameof(SelectedReasonCode)); }
        }

        public void Initialize(IReadOnlyList<IReasonCode> reasonCodes)
        {
            ReasonCodes.Clear();
            foreach (IReasonCode reasonCode in reasonCodes) { ReasonCodes.Add(reasonCode); }
        }

        /// <summary>
        /// OK with nothing picked closes as accepted; the caller treats a null SelectedReasonCode as
        /// no reason and denies the override.
        /// </summary>
        protected override void OnExecuteOkCommand(object parameter) => Close(true);

        /// <summary>
        /// The pick is cleared so a cancelled dialog never reports a reason.
        /// </summary>
        protected override void OnExecuteCancelCommand(object parameter)
        {
            SelectedReasonCode = null;
            Close(false);
        }
    }
}
