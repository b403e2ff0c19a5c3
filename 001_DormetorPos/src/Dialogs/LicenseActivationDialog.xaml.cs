/*
 * Hosts the license-activation view model, lets the caller supply the activation call and exposes
 * the entered key.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using RetailHero.POS.Core.Shared.BaseClasses;
using Dormetor.Licensing.Client;

namespace Dormetor.Pos.Dialogs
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
            // The handler is stored on the view model, so it is ignored if set before
            // OnCreateViewModel has built one; OK then reports activation as unavailable.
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
