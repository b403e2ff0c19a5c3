namespace Dormetor.Domain;

/// <summary>
/// One reward type's redemption: its own checks, then the discount it gives.
/// </summary>
public interface IRedemptionStrategy
{
    string RewardType { get; }
    ValidationResult Validate(RedemptionContext context);
    RedemptionResult Apply(RedemptionContext context);
}
