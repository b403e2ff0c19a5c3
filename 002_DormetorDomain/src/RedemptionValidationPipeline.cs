/*
 * Runs a fixed sequence of validators and returns the first failing result as soon as it is found;
 * it returns success only if every validator passes.
 */
namespace Dormetor.Domain;

public sealed class RedemptionValidationPipeline
{
    private readonly IReadOnlyList<IRedemptionValidator> _validators;

    public RedemptionValidationPipeline(RedemptionStrategyRegistry registry)
    {
        // The order decides which failure is reported when several checks would fail. The
        // type-specific check is the only one given the registry, and it runs last.
        _validators = new IRedemptionValidator[]
        {
            new RewardEnabledValidator(),
            new PointsBalanceValidator(),
            new MinimumPurchaseValidator(),
            new EligibilityValidator(),
            new UsageLimitValidator(),
            new StackingValidator(),
            new DuplicateRedemptionValidator(),
            new TypeSpecificValidator(registry),
        };
    }

    public ValidationResult Validate(RedemptionValidationContext context)
    {
        foreach (var validator in _validators)
        {
            var result = validator.Validate(context);
            if (!result.IsValid)
                return result;
        }

        return ValidationResult.Success();
    }
}
