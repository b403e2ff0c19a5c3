/*
 * Hosts the redemption entry view model and forwards the customer summary and the cart lines to
 * choose from. The caller reads the result back through BuildRequest.
 */
using System.Collections.Generic;
using System.Windows;
using RetailHero.POS.Core.Shared.BaseClasses;
using Dormetor.Domain;

namespace Dormetor.Pos.Dialogs
{
    public partial class CustomRedemptionEntryDialog : BaseRHControl
    {
        private CustomRedemptionEntryDialogViewModel? _viewModel;

        public CustomRedemptionEntryDialog()
        {
            InitializeComponent();
        }

        public void SetCustomerSummary(string summary)
        {
            // A summary set before the view model exists is ignored.
            if (_viewModel is not null)
            {
                _viewModel.CustomerSummary = summary;
            }
        }

        public void SetChoices(IReadOnlyList<CartLineOption> cartLines, CartLineOption? preselected)
        {
            _viewModel?.Initialize(cartLines, preselected);
        }

        /// <summary>
        /// Returns null whenever no view model has been created yet.
        /// </summary>
        public CustomRedemptionRequest? BuildRequest() => _viewModel?.BuildRequest();

        protected override RHDialogViewModelBase OnCreateViewModel()
        {
            _viewModel = new CustomRedemptionEntryDialogViewModel();
            return _viewModel;
        }
    }
}
