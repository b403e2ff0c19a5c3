using System;
using System.Windows;
using RetailHero.POS.Core.Shared.BaseClasses;
using Dormetor.Domain;

namespace Dormetor.Pos.Dialogs
{
    /// <summary>
    /// The minimal signup prompt: the scanned ID's name + derived age/address are read-only
    /// context, phone and email are the only fields a cashier must type.
    /// </summary>
    public partial class ExpressSignUpDialog : BaseRHControl
    {
        private readonly ScannedIdData _scan;
        private ExpressSignUpDialogViewModel _viewModel;

        public ExpressSignUpDialog(ScannedIdData scan, string phone = null, string email = null)
        {
            _scan = scan;
            _initialPhone = phone;
            _initialEmail = email;

            InitializeComponent();

            // Focus is set on Loaded because the box cannot take focus before the control is in
            // the visual tree.
            Loaded += (sender, args) => PhoneTextBox.Focus();
        }

        /// <summary>The phone/email to pre-fill into the dialog.</summary>
        private readonly string _initialPhone;
        private readonly string _initialEmail;

        /// <summary>
        /// These read as empty strings before the view model exists, matching EditCustomerDialog.
        /// </summary>
        public string Phone => _viewModel?.Phone ?? string.Empty;
        public string Email => _viewModel?.Email ?? string.Empty;

        /// <summary>True if the cashier clicked "Edit details" instead of Cancel/Sign up.</summary>
        public bool WantsEditDetails => _viewModel?.WantsEditDetails ?? false;

        public void ShowValidationMessage(string message)
        {
            if (_viewModel != null) { _viewModel.ValidationMessage = message; }
        }

        private void EditDetailsButton_Click(object sender, RoutedEventArgs e)
        {
            // Routes to the view model, which closes the dialog as accepted with WantsEditDetails
            // set.
            _viewModel?.RequestEditDetails();
        }

        protected override RHDialogViewModelBase OnCreateViewModel()
        {
            // The current time is captured once here and used only to build the born line.
            _viewModel = new ExpressSignUpDialogViewModel(_scan, DateTimeOffset.Now)
            {
                Phone = _initialPhone,
                Email = _initialEmail,
            };
            return _viewModel;
        }
    }
}
