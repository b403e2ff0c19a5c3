namespace Dormetor.AgeVerification.Pos.Dialogs;

/// <summary>
/// How the age gate was passed. DateOfBirth comes first: it is the default, so a dialog closed
/// without either Complete method never counts as a cashier attestation.
/// </summary>
public enum AgeGateVerificationMethod
{
    DateOfBirth,
    ManualAttestation,
}
