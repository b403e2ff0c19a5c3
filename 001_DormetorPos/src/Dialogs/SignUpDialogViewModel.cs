/*
 * Holds the sign-up form's fields for binding. Every string field starts empty, and its property
 * raises a change notification only when the value actually changes, through the shared Set
 * helper. EaivOnly follows the same rule for its bool inline. IdScanVerified and DocumentNumber
 * are plain auto-properties and raise no notification. OK and Cancel only close the dialog, with
 * true or false, and leave the fields as they are.
 */
using RetailHero.POS.Core.Shared.BaseClasses;

namespace Dormetor.Pos.Dialogs
{
    /// <summary>
    /// The new-customer form's fields. Like <see cref="EditCustomerDialogViewModel"/>, OK closes
    /// as accepted without any checks; the caller validates and reports back through
    /// ValidationMessage.
    /// </summary>
    public sealed class SignUpDialogViewModel : RHDialogViewModelBase
    {
        private string _firstName = string.Empty;
        private string _lastName = string.Empty;
        private string _phone = string.Empty;
        private string _email = string.Empty;
        private string _street = string.Empty;
        private string _city = string.Empty;
        private string _state = string.Empty;
        private string _postalCode = string.Empty;
        private string _dateOfBirthRaw = string.Empty;
        private bool _eaivOnly;
        /// <summary>
        /// Starts empty, so no message shows until the caller sets one after a failed check.
        /// </summary>
        private string _validationMessage = string.Empty;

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

        public string Street
        {
            get => _street;
            set => Set(ref _street, value, nameof(Street));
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

        /// <summary>As typed; the caller parses it.</summary>
        public string DateOfBirthRaw
        {
            get => _dateOfBirthRaw;
            set => Set(ref _dateOfBirthRaw, value, nameof(DateOfBirthRaw));
        }

        /// <summary>Submit the ID verification only, without a loyalty sign-up.</summary>
        public bool EaivOnly
        {
            get => _eaivOnly;
            set
            {
                // Same rule as Set: writing the current value again raises no notification.
                if (_eaivOnly != value)
                {
                    _eaivOnly = value;
                    NotifyPropertyChanged(nameof(EaivOnly));
                }
            }
        }

        public string ValidationMessage
        {
            get => _validationMessage;
            set => Set(ref _validationMessage, value, nameof(ValidationMessage));
        }

        /// <summary>
        /// True once the fields came from a scanned ID (see SignUpDialog.Prefill).
        /// </summary>
        public bool IdScanVerified { get; set; }

        /// <summary>The scanned ID's STATE:NUMBER key; null when nothing was scanned.</summary>
        public string? DocumentNumber { get; set; }

        /// <summary>
        /// Compares with string equality, so re-applying the same text raises no PropertyChanged.
        /// For example, a prefill that writes "Smith" over "Smith" is silent.
        /// </summary>
        private void Set(ref string field, string value, string name)
        {
            if (field != value)
            {
                field = value;
                NotifyPropertyChanged(name);
            }
        }

        protected override void OnExecuteOkCommand(object parameter)
        {
            Close(true);
        }

        protected override void OnExecuteCancelCommand(object parameter)
        {
            // Unlike the reward picker's cancel, nothing is cleared here; every field keeps
            // whatever was typed or prefilled.
            Close(false);
        }
    }
}
