/*
 * Holds the editable contact fields of the customer-edit dialog and raises change notifications
 * for them. Caption and date of birth are set once in the constructor and have no setters, so they
 * are display-only. OK and Cancel only close the dialog with true or false; neither checks the
 * fields, so any checks happen outside and report back through ValidationMessage.
 */
using RetailHero.POS.Core.Shared.BaseClasses;

namespace Dormetor.Pos.Dialogs
{
    public sealed class EditCustomerDialogViewModel : RHDialogViewModelBase
    {
        private string _firstName;
        private string _lastName;
        private string _phone;
        private string _email;
        private string _address;
        private string _city;
        private string _state;
        private string _postalCode;
        private string _validationMessage;

        public EditCustomerDialogViewModel(string caption, string dateOfBirthDisplay)
        {
            Caption = caption;
            DateOfBirthDisplay = dateOfBirthDisplay;
        }

        public string Caption { get; }
        public string DateOfBirthDisplay { get; }

        public string FirstName
        {
            get => _firstName;
            set => Set(ref _firstName, value, nameof(FirstName));
        }

        public string LastName
        {
            get => _lastName;
            set => Set(ref _lastName, value, nameof(LastName));
        }

        public string Phone
        {
            get => _phone;
            set => Set(ref _phone, value, nameof(Phone));
        }

        public string Email
        {
            get => _email;
            set => Set(ref _email, value, nameof(Email));
        }

        public string Address
        {
            get => _address;
            set => Set(ref _address, value, nameof(Address));
        }

        public string City
        {
            get => _city;
            set => Set(ref _city, value, nameof(City));
        }

        public string State
        {
            get => _state;
            set => Set(ref _state, value, nameof(State));
        }

        public string PostalCode
        {
            get => _postalCode;
            set => Set(ref _postalCode, value, nameof(PostalCode));
        }

        /// <summary>
        /// The setter is public so code outside the view model can show a message; nothing in this
        /// class clears it.
        /// </summary>
        public string ValidationMessage
        {
            get => _validationMessage;
            set => Set(ref _validationMessage, value, nameof(ValidationMessage));
        }

        /// <summary>
        /// Shared setter: it stores the value and raises PropertyChanged only when the value
        /// differs by string equality, so assigning the same text, or null over null, raises
        /// nothing.
        /// </summary>
        private void Set(ref string field, string value, string name)
        {
            if (field != value)
            {
                field = value;
                NotifyPropertyChanged(name);
            }
        }

        /// <summary>
        /// Closes as accepted without validating; the entered values stay in the properties for the
        /// caller to read.
        /// </summary>
        protected override void OnExecuteOkCommand(object parameter)
        {
            Close(true);
        }

        protected override void OnExecuteCancelCommand(object parameter)
        {
            Close(false);
        }
    }
}
