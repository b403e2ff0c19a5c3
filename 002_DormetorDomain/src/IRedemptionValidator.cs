/*
 * Checks a redemption validation context and returns a validation result.
 */
namespace Dormetor.Domain;

public interface IRedemptionValidator
{
    ValidationResult Validate(RedemptionValidationContext context);
}
