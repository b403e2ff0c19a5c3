/*
 * Describes one points-earning rule as an immutable value. Each With..., Enable and Disable call
 * copies the current rule through the private copy constructor, overrides only the fields it sets,
 * and returns a new rule, leaving the original untouched. Create starts a named rule with only
 * name and type set, and each fluent call validates its own argument before copying. Restore
 * rebuilds a stored rule field by field with no checks. PointsEarningCalculator reads rules
 * through IsActiveAsOf and AppliesToLineItem.
 */
namespace Dormetor.Domain;

using System;

public sealed class EarnRule
{
    /// <summary>
    /// The initializer runs for every constructor, but the internal and copy constructors overwrite
    /// it. Only Create therefore yields a fresh Guid, and copies made by With..., Enable or Disable
    /// keep the same Id.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    public string Name { get; }
    public EarnRuleType RuleType { get; }
    /// <summary>
    /// Defaults to true, so a rule from Create is enabled until Disable is called; private init
    /// lets only this class's object initializers change it on copies.
    /// </summary>
    public bool IsEnabled { get; private init; } = true;
    public decimal? DollarsPerPoint { get; private init; }
    public int? ExpirationMonths { get; private init; }
    public EarnBonusType? BonusType { get; private init; }
    public decimal? BonusMultiplier { get; private init; }
    public int? FlatPointsPerUnit { get; private init; }
    public EarnScopeType? ScopeType { get; private init; }
    public string? ScopeId { get; private init; }
    public EarnTimeWindowType? TimeWindowType { get; private init; }
    public DayOfWeek? RecurringDayOfWeek { get; private init; }
    public TimeSpan? RecurringStartTime { get; private init; }
    public TimeSpan? RecurringEndTime { get; private init; }
    public DateTimeOffset? DateRangeStart { get; private init; }
    public DateTimeOffset? DateRangeEnd { get; private init; }

    /// <summary>
    /// Leaves every optional setting null, so a new rule has no scope (AppliesToLineItem matches
    /// every line) and no time window until configured.
    /// </summary>
    private EarnRule(string name, EarnRuleType ruleType)
    {
        Name = name;
        RuleType = ruleType;
    }

    internal EarnRule(
        Guid id,
        string name,
        EarnRuleType ruleType,
        bool isEnabled,
        decimal? dollarsPerPoint,
        int? expirationMonths,
        EarnBonusType? bonusType,
        decimal? bonusMultiplier,
        int? flatPointsPerUnit,
        EarnScopeType? scopeType,
        string? scopeId,
        EarnTimeWindowType? timeWindowType,
        DayOfWeek? recurringDayOfWeek,
        TimeSpan? recurringStartTime,
        TimeSpan? recurringEndTime,
        DateTimeOffset? dateRangeStart,
        DateTimeOffset? dateRangeEnd)
    {
        Id = id;
        Name = name;
        RuleType = ruleType;
        IsEnabled = isEnabled;
        DollarsPerPoint = dollarsPerPoint;
        ExpirationMonths = expirationMonths;
        BonusType = bonusType;
        BonusMultiplier = bonusMultiplier;
        FlatPointsPerUnit = flatPointsPerUnit;
        ScopeType = scopeType;
        ScopeId = scopeId;
        TimeWindowType = timeWindowType;
        RecurringDayOfWeek = recurringDayOfWeek;
        RecurringStartTime = recurringStartTime;
        RecurringEndTime = recurringEndTime;
        DateRangeStart = dateRangeStart;
        DateRangeEnd = dateRangeEnd;
    }

    /// <summary>
    /// Copies every field including Id. The With... methods then override chosen properties in an
    /// object initializer, which runs after this constructor body.
    /// </summary>
    private EarnRule(EarnRule other)
    {
        Id = other.Id;
        Name = other.Name;
        RuleType = other.RuleType;
        IsEnabled = other.IsEnabled;
        DollarsPerPoint = other.DollarsPerPoint;
        ExpirationMonths = other.ExpirationMonths;
        BonusType = other.BonusType;
        BonusMultiplier = other.BonusMultiplier;
        FlatPointsPerUnit = other.FlatPointsPerUnit;
        ScopeType = other.ScopeType;
        ScopeId = other.ScopeId;
        TimeWindowType = other.TimeWindowType;
        RecurringDayOfWeek = other.RecurringDayOfWeek;
        RecurringStartTime = other.RecurringStartTime;
        RecurringEndTime = other.RecurringEndTime;
        DateRangeStart = other.DateRangeStart;
        DateRangeEnd = other.DateRangeEnd;
    }

    public static EarnRule Restore(
        Guid id,
        string name,
        EarnRuleType ruleType,
        bool isEnabled,
        decimal? dollarsPerPoint,
        int? expirationMonths,
        EarnBonusType? bonusType,
        decimal? bonusMultiplier,
        int? flatPointsPerUnit,
        EarnScopeType? scopeType,
        string? scopeId,
        EarnTimeWindowType? timeWindowType,
        DayOfWeek? recurringDayOfWeek,
        TimeSpan? recurringStartTime,
        TimeSpan? recurringEndTime,
        DateTimeOffset? dateRangeStart,
        DateTimeOffset? dateRangeEnd) => new(
            id, name, ruleType, isEnabled, dollarsPerPoint, expirationMonths, bonusType,
            bonusMultiplier, flatPointsPerUnit, scopeType, scopeId, timeWindowType,
            recurringDayOfWeek, recurringStartTime, recurringEndTime, dateRangeStart, dateRangeEnd);

    /// <summary>
    /// Rejects null, empty or whitespace names; the rule type is stored without checks.
    /// </summary>
    public static EarnRule Create(string name, EarnRuleType ruleType)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Earn rule name is required.", nameof(name));
        }

        return new EarnRule(name, ruleType);
    }

    public EarnRule WithDollarsPerPoint(decimal dollarsPerPoint)
    {
        if (dollarsPerPoint <= 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(dollarsPerPoint), dollarsPerPoint, "Dollars per point must be positive.");
        }

        return new EarnRule(this) { DollarsPerPoint = dollarsPerPoint };
    }

    /// <summary>
    /// Null clears expiration, and PointsEarningCalculator then leaves ExpiresAt null; zero or
    /// negative values are rejected.
    /// </summary>
    public EarnRule WithExpirationMonths(int? expirationMonths)
    {
        if (expirationMonths is not null && expirationMonths <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(expirationMonths), expirationMonths, "Expiration months must be positive when set.");
        }

        return new EarnRule(this) { ExpirationMonths = expirationMonths };
    }

    /// <summary>Rule-set bonus as a multiplier. Throws if <paramref name="multiplier"/> is not greater than 1.</summary>
    public EarnRule WithMultiplier(decimal multiplier)
    {
        if (multiplier <= 1m)
        {
            throw new ArgumentOutOfRangeException(nameof(multiplier), multiplier, "Bonus multiplier must be greater than 1.");
        }

        // Setting the type and nulling FlatPointsPerUnit keeps only one bonus kind on the rule;
        // WithFlatPointsPerUnit does the reverse, so the later call wins.
        return new EarnRule(this)
        {
            BonusType = EarnBonusType.Multiplier,
            BonusMultiplier = multiplier,
            FlatPointsPerUnit = null,
        };
    }

    /// <summary>
    /// Rule-set bonus as flat points per product unit (per unit of <see cref="TransactionLineItem.Quantity"/>).
    /// Throws if <paramref name="flatPointsPerUnit"/> is not positive.
    /// </summary>
    public EarnRule WithFlatPointsPerUnit(int flatPointsPerUnit)
    {
        if (flatPointsPerUnit <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(flatPointsPerUnit), flatPointsPerUnit, "Flat points per unit must be positive.");
        }

        return new EarnRule(this)
        {
            BonusType = EarnBonusType.FlatPointsPerUnit,
            FlatPointsPerUnit = flatPointsPerUnit,
            BonusMultiplier = null,
        };
    }

    /// <summary>
    /// For Global the id is dropped to null even if one is given. For Item, Department and Category
    /// a non-blank id is required and stored as passed, later compared by exact string equality in
    /// AppliesToLineItem.
    /// </summary>
    public EarnRule WithScope(EarnScopeType scopeType, string? scopeId)
    {
        if (scopeType != EarnScopeType.Global && string.IsNullOrWhiteSpace(scopeId))
        {
            throw new ArgumentException("Scope id is required unless scope is Global.", nameof(scopeId));
        }

        return new EarnRule(this) { ScopeType = scopeType, ScopeId = scopeType == EarnScopeType.Global ? null : scopeId };
    }

    public EarnRule WithRecurringWeekly(DayOfWeek dayOfWeek, TimeSpan startTime, TimeSpan endTime)
    {
        // Start must be strictly before end within one day's TimeSpan, so a window spanning
        // midnight, for example 22:00 to 02:00, is rejected.
        if (startTime >= endTime)
        {
            throw new ArgumentException("Recurring start time must be before end time.", nameof(startTime));
        }

        // Clears the date-range fields so that only the recurring window stays set on the copy.
        return new EarnRule(this)
        {
            TimeWindowType = EarnTimeWindowType.RecurringWeekly,
            RecurringDayOfWeek = dayOfWeek,
            RecurringStartTime = startTime,
            RecurringEndTime = endTime,
            DateRangeStart = null,
            DateRangeEnd = null,
        };
    }

    public EarnRule WithDateRange(DateTimeOffset start, DateTimeOffset end)
    {
        // Equal start and end are rejected as well, so the range always has positive length.
        if (start >= end)
        {
            throw new ArgumentException("Date range start must be before end.", nameof(start));
        }

        // Clears the recurring fields so that only the date range stays set on the copy.
        return new EarnRule(this)
        {
            TimeWindowType = EarnTimeWindowType.DateRange,
            DateRangeStart = start,
            DateRangeEnd = end,
            RecurringDayOfWeek = null,
            RecurringStartTime = null,
            RecurringEndTime = null,
        };
    }

    public EarnRule Enable() => new(this) { IsEnabled = true };

    public EarnRule Disable() => new(this) { IsEnabled = false };

    /// <summary>
    /// Checks only the enabled flag and DateRange bounds. A RecurringWeekly rule passes here, and
    /// PointsEarningCalculator checks its weekday and time of day separately.
    /// </summary>
    public bool IsActiveAsOf(DateTimeOffset asOf)
    {
        if (!IsEnabled)
        {
            return false;
        }

        if (TimeWindowType == EarnTimeWindowType.DateRange)
        {
            // Both bounds are inclusive, so an asOf equal to DateRangeStart or DateRangeEnd still
            // counts as active; a null bound leaves that side open.
            if (DateRangeStart is not null && asOf < DateRangeStart)
            {
                return false;
            }

            if (DateRangeEnd is not null && asOf > DateRangeEnd)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A null or Global scope matches every line, and Item compares ScopeId with ProductId
    /// directly. Department and Category first require the line to carry that id, so a line with a
    /// null DepartmentId never matches a Department rule. Unknown scope values match nothing.
    /// </summary>
    public bool AppliesToLineItem(TransactionLineItem lineItem) => ScopeType switch
    {
        null => true,
        EarnScopeType.Global => true,
        EarnScopeType.Item => ScopeId == lineItem.ProductId,
        EarnScopeType.Department => lineItem.DepartmentId is not null && ScopeId == lineItem.DepartmentId,
        EarnScopeType.Category => lineItem.CategoryId is not null && ScopeId == lineItem.CategoryId,
        _ => false,
    };
}
