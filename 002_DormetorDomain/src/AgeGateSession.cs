/*
 * Remembers, for one session, a birth date that passed a check and the highest age confirmed by
 * hand, and decides whether a new age requirement is already covered; Reset clears both.
 */
namespace Dormetor.Domain;

public sealed class AgeGateSession
{
    public DateTime? VerifiedDob { get; private set; }
    public int ManuallyConfirmedUpToAge { get; private set; }

    public AgeGateDecision Evaluate(int requiredAge, DateTimeOffset now)
    {
        if (requiredAge <= 0)
        {
            return AgeGateDecision.Covered;
        }
        if (VerifiedDob is { } dob && AgeVerification.ComputeAge(dob, now) >= requiredAge)
        {
            return AgeGateDecision.Covered;
        }
        if (ManuallyConfirmedUpToAge >= requiredAge)
        {
            return AgeGateDecision.Covered;
        }

        // This is reached only when neither covers the age. For example, a saved DOB giving age 19
        // against a 21 rule returns SavedDobTooYoung.
        return VerifiedDob is not null
            ? AgeGateDecision.SavedDobTooYoung
            : AgeGateDecision.NeedsPrompt;
    }

    public void RecordDobPass(DateTime dob) => VerifiedDob = dob;

    public void RecordManualConfirmation(int requiredAge) =>
        ManuallyConfirmedUpToAge = Math.Max(ManuallyConfirmedUpToAge, requiredAge);

    public void Reset()
    {
        VerifiedDob = null;
        ManuallyConfirmedUpToAge = 0;
    }
}
