/*
 * Code-behind for the license activation dialog: it creates and keeps its view model when the base
 * control asks, exposes the entered key, and lets the host plug in the async activation call that
 * yields a LicenseStatus.
 */
using RetailHero.POS.Core.BaseDialogs;
using RetailHero.POS.Core.Shared.BaseClasses;
using RetailHero.POS.Core.Shared.Contracts.Arguments;
using RetailHero.POS.Core.Shared.Contracts.Models;
using Dormetor.Licensing;
using Dormetor.Licensing.Client;
using Dormetor.Pos.Dialogs;
using System;
using System.Threading.Tasks;

namespace Dormetor.UnderCost.Pos.Dialogs
{
    public partial class LicenseActivationDialog : BaseRHControl
    {
        private LicenseActivationDialogViewModel _viewModel;

        public LicenseActivationDialog()
        {
            InitializeComponent();
        }

        public string LicenseKey => _viewModel?.LicenseKey;

        public void SetActivationHandler(Func<string, Task<LicenseStatus>> activateAsync)
        {
            // A handler passed before OnCreateViewModel has run is dropped silently, so callers
            // must set it only after the view model exists.
            if (_viewModel == null)
            {
                return;
            }

            _viewModel.ActivateAsync = activateAsync;
        }

        protected override RHDialogViewModelBase OnCreateViewModel()
        {
            _viewModel = new LicenseActivationDialogViewModel();
            return _viewModel;
        }
    }
}
