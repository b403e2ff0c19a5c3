using RetailHero.POS.Core.Shared.BaseClasses;
using Dormetor.Domain;

namespace Dormetor.Pos.Dialogs
{
    /// <summary>
    /// The full new-customer form, empty or pre-filled from a scanned ID. Callers own validation
    /// and keep the dialog open through ShowValidationMessage, as with EditCustomerDialog.
    /// </summary>
    public partial class SignUpDialog : BaseRHControl
    {
        private SignUpDialogViewModel? _viewModel;

        public SignUpDialog()
        {
            InitializeComponent();

            Loaded += (sender, args) => PhoneTextBox.Focus();
        }

        /// <summary>
        /// These read as empty strings before the view model exists, matching EditCustomerDialog.
        /// </summary>
        public string FirstName => _viewModel?.FirstName ?? string.Empty;
        public string LastName => _viewModel?.LastName ?? string.Empty;
        public string Phone => _viewModel?.Phone ?? string.Empty;
        public string Email => _viewModel?.Email ?? string.Empty;
        public string Street => _viewModel?.Street ?? string.Empty;
        public string City => _viewModel?.City ?? string.Empty;
        public string State => _viewModel?.State ?? string.Empty;
        public string PostalCode => _viewModel?.PostalCode ?? string.Empty;
        public string DateOfBirthRaw => _viewModel?.DateOfBirthRaw ?? string.Empty;
        public string? DocumentNumber => _viewModel?.DocumentNumber;
        public bool EaivOnly => _viewModel?.EaivOnly ?? false;
        public bool IdScanVerified => _viewModel?.IdScanVerified ?? false;

        /// <summary>
        /// Fills the form from a scanned ID plus the phone/email already typed. Call after Init;
        /// earlier calls are dropped.
        /// </summary>
        public void Prefill(ScannedIdData scan, string? phone, string? email)
        {
            if (_viewModel == null)
            {
                return;
            }

            _viewModel.FirstName = scan.FirstName ?? string.Empty;
            _viewModel.LastName = scan.LastName ?? string.Empty;
            _viewModel.Street = scan.Street ?? string.Empty;
            _viewModel.City = scan.City ?? string.Empty;
            _viewModel.State = scan.State ?? string.Empty;
            _viewModel.PostalCode = scan.PostalCode ?? string.Empty;
            _viewModel.DateOfBirthRaw = scan.DateOfBirth?.ToString("MM/dd/yyyy") ?? string.Empty;
            _viewModel.Phone = phone ?? string.Empty;
            _viewModel.Email = email ?? string.Empty;
            // The same STATE:NUMBER key that the document lookups match on.
            _viewModel.DocumentNumber = scan.DocumentKey;
            _viewModel.IdScanVerified = true;
        }

        public void ShowValidationMessage(string message)
        {
            if (_viewModel != null)
            {
                _viewModel.ValidationMessage = message;
            }
        }

        protected override RHDialogViewModelBase OnCreateViewModel()
        {
            _viewModel = new SignUpDialogViewModel();
            return _viewModel;
        }
    }
}
