/*
 * Three outcomes of the age gate; Covered is the zero default.
 */
namespace Dormetor.Domain;

public enum AgeGateDecision
{
    Covered,
    NeedsPrompt,
    SavedDobTooYoung,
}
