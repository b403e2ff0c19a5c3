/*
 * Describes a reward as a value that does not change after creation. Each With method checks its
 * argument and returns a copy, made through the private copy constructor, with one setting
 * changed, and the original reward is left as it was. Create starts an enabled, non-stackable
 * reward with a new Id and empty product lists, while Restore rebuilds a reward from stored values
 * without any checks. IsLineItemEligible and IsActiveAsOf answer questions from these settings.
 */
namespace Dormetor.Domain;

public sealed class Reward
{
    /// <summary>
    /// This constructor leaves every other property at its initializer default: a new Id, IsEnabled
    /// set to true, empty id lists and null values.
    /// </summary>
    private Reward(string name, string rewardType, int pointsRequired)
    {
        Name = name;
        RewardType = rewardType;
        PointsRequired = pointsRequired;
    }

    /// <summary>
    /// Assigns every property, including Id, so a restored reward keeps its stored identity; no
    /// values are range-checked here.
    /// </summary>
    internal Reward(
        Guid id,
        string name,
        string rewardType,
        int pointsRequired,
        bool isEnabled,
        decimal? percentValue,
        decimal? dollarValue,
        DateTimeOffset? expirationDate,
        DateTimeOffset? activeFrom,
        DateTimeOffset? activeTo,
        bool isStackable,
        string? stackingGroup,
        IReadOnlyList<string> eligibleProductIds,
        IReadOnlyList<string> eligibleDepartmentIds,
        IReadOnlyList<string> eligibleCategoryIds,
        IReadOnlyList<string> rewardProductIds,
        decimal? maximumDiscountValue,
        int? buyQuantity,
        int? getQuantity,
        decimal? minimumPurchaseAmount,
        int? usageLimitPerMember,
        int? usageLimitGlobal,
        int? usageLimitPerDay)
    {
        Id = id;
        Name = name;
        RewardType = rewardType;
        PointsRequired = pointsRequired;
        IsEnabled = isEnabled;
        PercentValue = percentValue;
        DollarValue = dollarValue;
        ExpirationDate = expirationDate;
        ActiveFrom = activeFrom;
        ActiveTo = activeTo;
        IsStackable = isStackable;
        StackingGroup = stackingGroup;
        EligibleProductIds = eligibleProductIds;
        EligibleDepartmentIds = eligibleDepartmentIds;
        EligibleCategoryIds = eligibleCategoryIds;
        RewardProductIds = rewardProductIds;
        MaximumDiscountValue = maximumDiscountValue;
        BuyQuantity = buyQuantity;
        GetQuantity = getQuantity;
        MinimumPurchaseAmount = minimumPurchaseAmount;
        UsageLimitPerMember = usageLimitPerMember;
        UsageLimitGlobal = usageLimitGlobal;
        UsageLimitPerDay = usageLimitPerDay;
    }

    /// <summary>
    /// Unlike Create and the With methods, Restore checks nothing, so stored values outside the
    /// allowed ranges, such as a percent above 100, are accepted as they are.
    /// </summary>
    public static Reward Restore(
        Guid id,
        string name,
        string rewardType,
        int pointsRequired,
        bool isEnabled,
        decimal? percentValue,
        decimal? dollarValue,
        DateTimeOffset? expirationDate,
        DateTimeOffset? activeFrom,
        DateTimeOffset? activeTo,
        bool isStackable,
        string? stackingGroup,
        IReadOnlyList<string> eligibleProductIds,
        IReadOnlyList<string> eligibleDepartmentIds,
        IReadOnlyList<string> eligibleCategoryIds,
        IReadOnlyList<string> rewardProductIds,
        decimal? maximumDiscountValue,
        int? buyQuantity,
        int? getQuantity,
        decimal? minimumPurchaseAmount,
        int? usageLimitPerMember,
        int? usageLimitGlobal,
        int? usageLimitPerDay) =>
        new(id, name, rewardType, pointsRequired, isEnabled, percentValue, dollarValue,
            expirationDate, activeFrom, activeTo, isStackable, stackingGroup,
            eligibleProductIds, eligibleDepartmentIds, eligibleCategoryIds, rewardProductIds,
            maximumDiscountValue, buyQuantity, getQuantity, minimumPurchaseAmount,
            usageLimitPerMember, usageLimitGlobal, usageLimitPerDay);

    /// <summary>
    /// Only these three values are checked at creation; every other setting is added later through
    /// the With methods.
    /// </summary>
    public static Reward Create(string name, string rewardType, int pointsRequired)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Reward name is required.", nameof(name));
        if (string.IsNullOrWhiteSpace(rewardType))
            throw new ArgumentException("Reward type is required.", nameof(rewardType));
        if (pointsRequired <= 0)
            throw new ArgumentOutOfRangeException(nameof(pointsRequired), pointsRequired, "Points required must be positive.");

        return new Reward(name, rewardType, pointsRequired);
    }

    public Reward WithPercentValue(decimal percentValue)
    {
        // Percent uses a 0 to 100 scale: 100 is accepted, while 0 and 100.5 are rejected.
        if (percentValue <= 0m || percentValue > 100m)
            throw new ArgumentOutOfRangeException(nameof(percentValue), percentValue,
                "Percent value must be between 0 (exclusive) and 100 (inclusive).");

        // The copy keeps the same Id, so every modified version of a reward shares one identity.
        return new Reward(this) { PercentValue = percentValue };
    }

    public Reward WithDollarValue(decimal dollarValue)
    {
        if (dollarValue <= 0m)
            throw new ArgumentOutOfRangeException(nameof(dollarValue), dollarValue,
                "Dollar value must be positive.");

        return new Reward(this) { DollarValue = dollarValue };
    }

    public Reward WithExpirationDate(DateTimeOffset expirationDate) =>
        new Reward(this) { ExpirationDate = expirationDate };

    public Reward WithActiveWindow(DateTimeOffset? activeFrom, DateTimeOffset? activeTo) =>
        new Reward(this) { ActiveFrom = activeFrom, ActiveTo = activeTo };

    /// <summary>
    /// Passing only isStackable resets StackingGroup to null, because the default argument replaces
    /// any group already set.
    /// </summary>
    public Reward WithStacking(bool isStackable, string? stackingGroup = null) =>
        new Reward(this) { IsStackable = isStackable, StackingGroup = stackingGroup };

    public Reward Disable() => new Reward(this) { IsEnabled = false };
    public Reward Enable() => new Reward(this) { IsEnabled = true };

    /// <summary>
    /// ToArray copies the array so the reward no longer shares it with the caller. Calling this
    /// with no arguments empties the list, and if the other eligibility lists are empty too, every
    /// line becomes eligible.
    /// </summary>
    public Reward WithEligibleProducts(params string[] productIds) =>
        new Reward(this) { EligibleProductIds = productIds.ToArray() };

    public Reward WithEligibleDepartments(params string[] departmentIds) =>
        new Reward(this) { EligibleDepartmentIds = departmentIds.ToArray() };

    public Reward WithEligibleCategories(params string[] categoryIds) =>
        new Reward(this) { EligibleCategoryIds = categoryIds.ToArray() };

    public Reward WithRewardProducts(params string[] productIds) =>
        new Reward(this) { RewardProductIds = productIds.ToArray() };

    /// <summary>
    /// A maximum must be positive; the maximum is only stored by this class and is not applied
    /// anywhere in it.
    /// </summary>
    public Reward WithMaximumDiscountValue(decimal maximumDiscountValue)
    {
        if (maximumDiscountValue <= 0m)
            throw new ArgumentOutOfRangeException(nameof(maximumDiscountValue), maximumDiscountValue,
                "Maximum discount value must be positive.");

        return new Reward(this) { MaximumDiscountValue = maximumDiscountValue };
    }

    public Reward WithBuyXGetY(int buyQuantity, int getQuantity)
    {
        if (buyQuantity <= 0)
            throw new ArgumentOutOfRangeException(nameof(buyQuantity), buyQuantity,
                "Buy quantity must be positive.");
        if (getQuantity <= 0)
            throw new ArgumentOutOfRangeException(nameof(getQuantity), getQuantity,
                "Get quantity must be positive.");

        return new Reward(this) { BuyQuantity = buyQuantity, GetQuantity = getQuantity };
    }

    /// <summary>
    /// Zero is allowed here, unlike the other amounts, which must be positive.
    /// </summary>
    public Reward WithMinimumPurchaseAmount(decimal minimumPurchaseAmount)
    {
        if (minimumPurchaseAmount < 0m)
            throw new ArgumentOutOfRangeException(nameof(minimumPurchaseAmount), minimumPurchaseAmount,
                "Minimum purchase amount cannot be negative.");

        return new Reward(this) { MinimumPurchaseAmount = minimumPurchaseAmount };
    }

    /// <summary>
    /// A null argument keeps the existing limit, so this method can set or change a limit but
    /// cannot remove one. Example: calling WithUsageLimits(perDay: 3) on a reward with a per-member
    /// limit of 5 keeps 5 and sets the daily limit to 3.
    /// </summary>
    public Reward WithUsageLimits(int? perMember = null, int? global = null, int? perDay = null)
    {
        foreach (var (name, value) in new[]
        {
            (nameof(perMember), perMember),
            (nameof(global), global),
            (nameof(perDay), perDay),
        })
        {
            // The pattern `is <= 0` is false for null, so only values that are given and not
            // positive throw.
            if (value is <= 0)
                throw new ArgumentOutOfRangeException(name, value, "Usage limit must be positive.");
        }

        return new Reward(this)
        {
            UsageLimitPerMember = perMember ?? UsageLimitPerMember,
            UsageLimitGlobal = global ?? UsageLimitGlobal,
            UsageLimitPerDay = perDay ?? UsageLimitPerDay,
        };
    }

    /// <summary>
    /// The Create path takes this new Guid; the full constructor and the copy constructor replace
    /// it with the given or copied Id.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    public string Name { get; }
    public string RewardType { get; }
    public int PointsRequired { get; }
    public bool IsEnabled { get; private init; } = true;
    public decimal? PercentValue { get; private init; }
    public decimal? DollarValue { get; private init; }
    public DateTimeOffset? ExpirationDate { get; private init; }
    public DateTimeOffset? ActiveFrom { get; private init; }
    public DateTimeOffset? ActiveTo { get; private init; }
    public bool IsStackable { get; private init; }
    public string? StackingGroup { get; private init; }

    /// <summary>
    /// Empty lists mean no filter at all in IsLineItemEligible, not that no line is eligible.
    /// </summary>
    public IReadOnlyList<string> EligibleProductIds { get; private init; } = Array.Empty<string>();
    public IReadOnlyList<string> EligibleDepartmentIds { get; private init; } = Array.Empty<string>();
    public IReadOnlyList<string> EligibleCategoryIds { get; private init; } = Array.Empty<string>();
    public IReadOnlyList<string> RewardProductIds { get; private init; } = Array.Empty<string>();

    public decimal? MaximumDiscountValue { get; private init; }
    public int? BuyQuantity { get; private init; }
    public int? GetQuantity { get; private init; }
    public decimal? MinimumPurchaseAmount { get; private init; }

    public int? UsageLimitPerMember { get; private init; }
    public int? UsageLimitGlobal { get; private init; }
    public int? UsageLimitPerDay { get; private init; }

    /// <summary>
    /// The filters are joined with OR: a line qualifies if its product, department or category
    /// appears in the matching list. Example: with EligibleCategoryIds set to {"C1"}, a line with
    /// product "P9" and category "C1" is eligible. A null department or category never matches.
    /// </summary>
    public bool IsLineItemEligible(TransactionLineItem lineItem)
    {
        var hasEligibilityFilter =
            EligibleProductIds.Count > 0 ||
            EligibleDepartmentIds.Count > 0 ||
            EligibleCategoryIds.Count > 0;

        if (!hasEligibilityFilter)
            return true;

        return EligibleProductIds.Contains(lineItem.ProductId)
            || (lineItem.DepartmentId is not null && EligibleDepartmentIds.Contains(lineItem.DepartmentId))
            || (lineItem.CategoryId is not null && EligibleCategoryIds.Contains(lineItem.CategoryId));
    }

    /// <summary>
    /// A disabled reward is inactive whatever its dates. ActiveFrom, ActiveTo and ExpirationDate
    /// all count as inside the window, so asOf exactly equal to any of them is still active. When
    /// both end dates are set, the earlier one is the one that takes effect.
    /// </summary>
    public bool IsActiveAsOf(DateTimeOffset asOf)
    {
        if (!IsEnabled)
            return false;
        if (ActiveFrom.HasValue && asOf < ActiveFrom.Value)
            return false;
        if (ActiveTo.HasValue && asOf > ActiveTo.Value)
            return false;
        if (ExpirationDate.HasValue && asOf > ExpirationDate.Value)
            return false;
        return true;
    }

    /// <summary>
    /// The id lists are assigned by reference, so the copy shares them with its source; the With
    /// methods for lists assign new arrays instead of changing the shared ones.
    /// </summary>
    private Reward(Reward other)
    {
        Id = other.Id;
        Name = other.Name;
        RewardType = other.RewardType;
        PointsRequired = other.PointsRequired;
        IsEnabled = other.IsEnabled;
        PercentValue = other.PercentValue;
        DollarValue = other.DollarValue;
        ExpirationDate = other.ExpirationDate;
        ActiveFrom = other.ActiveFrom;
        ActiveTo = other.ActiveTo;
        IsStackable = other.IsStackable;
        StackingGroup = other.StackingGroup;
        EligibleProductIds = other.EligibleProductIds;
        EligibleDepartmentIds = other.EligibleDepartmentIds;
        EligibleCategoryIds = other.EligibleCategoryIds;
        RewardProductIds = other.RewardProductIds;
        MaximumDiscountValue = other.MaximumDiscountValue;
        BuyQuantity = other.BuyQuantity;
        GetQuantity = other.GetQuantity;
        MinimumPurchaseAmount = other.MinimumPurchaseAmount;
        UsageLimitPerMember = other.UsageLimitPerMember;
        UsageLimitGlobal = other.UsageLimitGlobal;
        UsageLimitPerDay = other.UsageLimitPerDay;
    }
}
