/*
 * Links each reward type string to a single redemption strategy. Resolve finds the strategy for a
 * reward's type, and CreateDefault returns a registry already filled with five built-in
 * strategies.
 */
namespace Dormetor.Domain;

public sealed class RedemptionStrategyRegistry
{
    /// <summary>
    /// The dictionary compares keys with default string equality, which is ordinal and
    /// case-sensitive, so a reward type must match a strategy's RewardType exactly.
    /// </summary>
    private readonly Dictionary<string, IRedemptionStrategy> _strategies = new();

    public void Register(IRedemptionStrategy strategy)
    {
        // Registering a second strategy for the same type throws rather than replacing the first
        // one, so CreateDefault would also throw if two of its strategies reported the same type.
        if (_strategies.ContainsKey(strategy.RewardType))
            throw new InvalidOperationException(
                $"A strategy is already registered for reward type '{strategy.RewardType}'.");

        _strategies[strategy.RewardType] = strategy;
    }

    public IRedemptionStrategy Resolve(string rewardType)
    {
        // An unknown reward type throws KeyNotFoundException; this method never returns null.
        if (!_strategies.TryGetValue(rewardType, out var strategy))
            throw new KeyNotFoundException(
                $"No redemption strategy registered for reward type '{rewardType}'.");

        return strategy;
    }

    public static RedemptionStrategyRegistry CreateDefault()
    {
        var registry = new RedemptionStrategyRegistry();
        registry.Register(new PercentageDiscountStrategy());
        registry.Register(new FixedDollarDiscountStrategy());
        registry.Register(new FreeItemStrategy());
        registry.Register(new FreeItemFromCategoryStrategy());
        registry.Register(new BuyXGetYPointsStrategy());
        return registry;
    }
}
