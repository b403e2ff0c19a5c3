/*
 * Four outcomes of an age check; Pass is the zero default.
 */
namespace Dormetor.Domain;

public enum AgeVerificationResult
{
    Pass,
    Fail,
    CancelledLine,
    ManualConfirmation,
}
