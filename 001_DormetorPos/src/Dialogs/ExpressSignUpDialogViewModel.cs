using RetailHero.POS.Core.Shared.BaseClasses;
using Dormetor.Domain;

namespace Dormetor.Pos.Dialogs
{
    /// <summary>
    /// ViewModel for <see cref="ExpressSignUpDialog"/>.
    /// The scanned ID's name + derived age/address come in as read-only display context;
    /// only phone and email are editable. Callers own validation - this mirrors the
    /// <see cref="EditCustomerDialogViewModel"/> pattern rather than embedding it here.
    /// </summary>
    public sealed class ExpressSignUpDialogViewModel : RHDialogViewModelBase
    {
        private string _phone;
        private string _email;
        private string _validationMessage;

        /// <summary>
        /// The display texts are computed once from the scan and `now`, so the born line stays
        /// fixed while the dialog is open.
        /// </summary>
        public ExpressSignUpDialogViewModel(ScannedIdData scan, System.DateTimeOffset now)
        {
            NameText = ScannedIdDisplay.FullName(scan);
            BornText = ScannedIdDisplay.BornLine(scan, now);
            AddressText = ScannedIdDisplay.AddressLine(scan);
        }

        public string NameText { get; }
        public string BornText { get; }
        public string AddressText { get; }
        /// <summary>False when there is no date-of-birth line to show - the card line is
        /// omitted then.</summary>
        public bool HasBorn => BornText.Length > 0;
        /// <summary>
        /// Both Length checks need ScannedIdDisplay to return non-null strings.
        /// </summary>
        public bool HasAddress => AddressText.Length > 0;

        public string Phone
        {
            get => _phone;
            set { if (_phone != value) { _phone = value; NotifyPropertyChanged(nameof(Phone)); } }
        }

        public string Email
        {
            get => _email;
            set { if (_email != value) { _email = value; NotifyPropertyChanged(nameof(Email)); } }
        }

        public string ValidationMessage
        {
            get => _validationMessage;
            set { if (_validationMessage != value) { _validationMessage = value; NotifyPropertyChanged(nameof(ValidationMessage)); } }
        }

        /// <summary>True if the cashier chose "Edit details" rather than
        /// Cancel/Sign up - lets the caller swap straight to the full edit dialog.</summary>
        public bool WantsEditDetails { get; private set; }

        /// <summary>Closes the sign-up dialog as accepted, plus the
        /// "Edit details" flag so the caller knows to open the full edit dialog next
        /// instead of continuing with this minimal one.</summary>
        public void RequestEditDetails()
        {
            // The flag is set before Close so it is already true when the caller reads it. Both
            // Sign up and Edit details close as accepted, so callers must check this flag to tell
            // them apart.
            WantsEditDetails = true;
            Close(true);
        }

        protected override void OnExecuteOkCommand(object parameter)
        {
            // Reset so a Sign up always reports false, whatever was set before.
            WantsEditDetails = false;
            Close(true);
        }

        protected override void OnExecuteCancelCommand(object parameter)
        {
            // Cancel leaves WantsEditDetails unchanged.
            Close(false);
        }
    }
}
