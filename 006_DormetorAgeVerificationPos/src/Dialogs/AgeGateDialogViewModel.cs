/*
 * Holds the age gate dialog's bindable state; the date-of-birth text and validation message raise
 * change notifications only when their value actually changes. Each Complete method records how
 * age was verified and then closes the dialog as accepted, while Cancel closes it as refused.
 */
using RetailHero.POS.Core.Shared.BaseClasses;

namespace Dormetor.AgeVerification.Pos.Dialogs;

public sealed class AgeGateDialogViewModel : RHDialogViewModelBase
{
    private string? _dateOfBirthRaw;
    private string? _validationMessage;

    public string? DateOfBirthRaw
    {
        get => _dateOfBirthRaw;
        set
        {
            if (_dateOfBirthRaw != value)
            {
                _dateOfBirthRaw = value;
                NotifyPropertyChanged(nameof(DateOfBirthRaw));
            }
        }
    }

    public string? ValidationMessage
    {
        get => _validationMessage;
        set
        {
            if (_validationMessage != value)
            {
                _validationMessage = value;
                NotifyPropertyChanged(nameof(ValidationMessage));
            }
        }
    }

    public AgeGateVerificationMethod SelectedMethod { get; private set; }

    /// <summary>
    /// The method is set before Close, so a caller reading SelectedMethod after the dialog closes
    /// sees it.
    /// </summary>
    public void CompleteWithDateOfBirth()
    {
        SelectedMethod = AgeGateVerificationMethod.DateOfBirth;
        Close(true);
    }

    public void CompleteWithManualAttestation()
    {
        SelectedMethod = AgeGateVerificationMethod.ManualAttestation;
        Close(true);
    }

    /// <summary>
    /// Closes as accepted without setting SelectedMethod, which keeps whatever value it already
    /// had.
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
