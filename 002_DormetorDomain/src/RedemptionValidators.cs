/*
 * Each validator checks one condition of a redemption against a RedemptionValidationContext and
 * returns Success or a Failure carrying a reason. Rewards already applied, usage counts, available
 * points and the as-of time all come from the context, and none of the validators changes it.
 * TypeSpecificValidator is the only one holding state: it resolves the reward's strategy from a
 * RedemptionStrategyRegistry and runs that strategy's Validate on the embedded RedemptionContext.
 */
using System.Linq;

namespace Dormetor.Domain
{
    public sealed class DuplicateRedemptionValidator : IRedemptionValidator
    {
        public ValidationResult Validate(RedemptionValidationContext context)
        {
            // Matches by reward Id, so a second redemption of the same reward fails here even when
            // the stacking rules would allow it.
            bool alreadyApplied = context.AlreadyAppliedRewards.Any(r => r.Id == context.Reward.Id);
            if (alreadyApplied)
                return ValidationResult.Failure("This reward has already been redeemed on this transaction.");

            return ValidationResult.Success();
        }
    }

    public sealed class EligibilityValidator : IRedemptionValidator
    {
        public ValidationResult Validate(RedemptionValidationContext context)
        {
            // FreeItem rewards find their line through RewardProductIds rather than
            // IsLineItemEligible, so this check is skipped for them; the string must match
            // FreeItemStrategy's RewardType exactly.
            if (context.Reward.RewardType == "FreeItem")
                return ValidationResult.Success();

            bool hasEligible = context.Transaction.LineItems.Any(context.Reward.IsLineItemEligible);
            if (!hasEligible)
                return ValidationResult.Failure("Transaction contains no items eligible for this reward.");

            return ValidationResult.Success();
        }
    }

    public sealed class MinimumPurchaseValidator : IRedemptionValidator
    {
        public ValidationResult Validate(RedemptionValidationContext context)
        {
            if (context.Reward.MinimumPurchaseAmount is null)
                return ValidationResult.Success();

            // Compares the whole transaction subtotal, not only eligible lines, and a subtotal
            // equal to the minimum passes; the :C format uses the current culture's currency.
            if (context.Transaction.Subtotal < context.Reward.MinimumPurchaseAmount)
                return ValidationResult.Failure(
                    $"Transaction subtotal {context.Transaction.Subtotal:C} is below the required minimum {context.Reward.MinimumPurchaseAmount:C}.");

            return ValidationResult.Success();
        }
    }

    public sealed class PointsBalanceValidator : IRedemptionValidator
    {
        public ValidationResult Validate(RedemptionValidationContext context)
        {
            // A balance equal to PointsRequired passes: 500 points meet a 500-point reward.
            if (context.AvailablePoints < context.Reward.PointsRequired)
                return ValidationResult.Failure(
                    $"Member has {context.AvailablePoints} points; this reward requires {context.Reward.PointsRequired}.");

            return ValidationResult.Success();
        }
    }

    public sealed class RewardEnabledValidator : IRedemptionValidator
    {
        public ValidationResult Validate(RedemptionValidationContext context)
        {
            // Activity is judged at context.AsOf, so the result depends on the time the caller
            // supplies.
            if (!context.Reward.IsActiveAsOf(context.AsOf))
                return ValidationResult.Failure("Reward is not currently active (disabled, not yet started, or expired).");

            return ValidationResult.Success();
        }
    }

    public sealed class StackingValidator : IRedemptionValidator
    {
        public ValidationResult Validate(RedemptionValidationContext context)
        {
            // The first redemption on a transaction passes whatever its stacking settings.
            if (context.AlreadyAppliedRewards.Count == 0)
                return ValidationResult.Success();

            if (!context.Reward.IsStackable)
                return ValidationResult.Failure("This reward cannot be combined with other rewards already applied to this transaction.");

            // Stacking must be allowed both ways: the new reward and every applied reward must be
            // stackable.
            if (context.AlreadyAppliedRewards.Any(r => !r.IsStackable))
                return ValidationResult.Failure("A non-stackable reward is already applied to this transaction.");

            // Rewards sharing a non-null StackingGroup exclude each other even when both are
            // stackable; a null group skips this check.
            if (context.Reward.StackingGroup is { } group
                && context.AlreadyAppliedRewards.Any(r => r.StackingGroup == group))
                return ValidationResult.Failure($"A reward from the '{group}' stacking group is already applied.");

            return ValidationResult.Success();
        }
    }

    public sealed class TypeSpecificValidator : IRedemptionValidator
    {
        /// <summary>
        /// Registry used to find the strategy for each reward's type on every call.
        /// </summary>
        private readonly RedemptionStrategyRegistry _registry;

        public TypeSpecificValidator(RedemptionStrategyRegistry registry)
        {
            _registry = registry;
        }

        public ValidationResult Validate(RedemptionValidationContext context)
        {
            // An unknown reward type throws from Resolve rather than passing.
            return _registry.Resolve(context.Reward.RewardType).Validate(context.RedemptionContext);
        }
    }

    public sealed class UsageLimitValidator : IRedemptionValidator
    {
        public ValidationResult Validate(RedemptionValidationContext context)
        {
            // The counts are prior uses, so a count that has reached the limit blocks one more.
            if (context.Reward.UsageLimitPerMember is { } perMember && context.UsageCountPerMember >= perMember)
                return ValidationResult.Failure($"Member has already used this reward {context.UsageCountPerMember} time(s); the limit is {perMember}.");

            // Limits are checked per member, then overall, then per day, so the message names the
            // first limit reached.
            if (context.Reward.UsageLimitGlobal is { } global && context.UsageCountGlobal >= global)
                return ValidationResult.Failure($"This reward has reached its overall limit of {global} use(s).");

            if (context.Reward.UsageLimitPerDay is { } perDay && context.UsageCountPerDay >= perDay)
                return ValidationResult.Failure($"This reward has reached its daily limit of {perDay} use(s).");

            return ValidationResult.Success();
        }
    }
}
