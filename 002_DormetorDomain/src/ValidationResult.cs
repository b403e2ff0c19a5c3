/*
 * Carries the outcome of a check: Success has IsValid true and a null Reason, while Failure has
 * IsValid false with the given reason.
 */
namespace Dormetor.Domain
{
    public sealed class ValidationResult
    {
        public bool IsValid { get; }
        public string? Reason { get; }

        private ValidationResult(bool isValid, string? reason)
        {
            IsValid = isValid;
            Reason = reason;
        }

        public static ValidationResult Success() => new ValidationResult(true, null);
        public static ValidationResult Failure(string reason) => new ValidationResult(false, reason);
    }
}
