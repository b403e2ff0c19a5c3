/*
 * Shows a customer-edit dialog and lets the caller read the edited contact fields back. The
 * constructor keeps the starting values, OnCreateViewModel copies them into a new
 * EditCustomerDialogViewModel, and the public properties then read from that view model, so the
 * caller reads them after the dialog has run. Checks on the input are left to the caller, which
 * can push a message back through ShowValidationMessage.
 */
using System.Windows;
using RetailHero.POS.Core.Shared.BaseClasses;

namespace Dormetor.Pos.Dialogs
{
    public partial class EditCustomerDialog : BaseRHControl
    {
        private readonly string _caption;
        private readonly string _dateOfBirthDisplay;
        private readonly string _firstName;
        private readonly string _lastName;
        private readonly string _phone;
        private readonly string _email;
        private readonly string _address;
        private readonly string _city;
        private readonly string _state;
        private readonly string _postalCode;
        private EditCustomerDialogViewModel _viewModel;

        public EditCustomerDialog(string caption, string dateOfBirthDisplay, string firstName, string lastName, string phone, string email, string address, string city, string state, string postalCode)
        {
            _caption = caption;
            _dateOfBirthDisplay = dateOfBirthDisplay;
            _firstName = firstName;
            _lastName = lastName;
            _phone = phone;
            _email = email;
            _address = address;
            _city = city;
            _state = state;
            _postalCode = postalCode;

            InitializeComponent();
        }

        /// <summary>
        /// Each getter returns the view model's current value, or an empty string before the view
        /// model exists or when the field is null; a null phone, for example, reads back as empty.
        /// </summary>
        public string FirstName => _viewModel?.FirstName ?? string.Empty;
        public string LastName => _viewModel?.LastName ?? string.Empty;
        public string Phone => _viewModel?.Phone ?? string.Empty;
        public string Email => _viewModel?.Email ?? string.Empty;
        public string Address => _viewModel?.Address ?? string.Empty;
        public string City => _viewModel?.City ?? string.Empty;
        public string State => _viewModel?.State ?? string.Empty;
        public string PostalCode => _viewModel?.PostalCode ?? string.Empty;

        public void ShowValidationMessage(string message)
        {
            // Before OnCreateViewModel runs there is no view model to show the message in, so it
            // is dropped.
            if (_viewModel != null)
            {
                _viewModel.ValidationMessage = message;
            }
        }

        protected override RHDialogViewModelBase OnCreateViewModel()
        {
            // Caption and date of birth go through the constructor and stay fixed; the eight
            // contact fields are settable and get their starting values here.
            _viewModel = new EditCustomerDialogViewModel(_caption, _dateOfBirthDisplay)
            {
                FirstName = _firstName,
                LastName = _lastName,
                Phone = _phone,
                Email = _email,
                Address = _address,
                City = _city,
                State = _state,
                PostalCode = _postalCode
            };
            return _viewModel;
        }
    }
}
