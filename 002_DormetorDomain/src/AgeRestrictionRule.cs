/*
 * An immutable age-restriction rule: a minimum age plus a scope saying which line items it covers.
 * Create validates new rules, and Restore rebuilds stored ones as given. WithScope, Enable and
 * Disable return copies made through the private copy constructor, which keep the same Id.
 * AppliesToLineItem tests a line item against the scope.
 */
namespace Dormetor.Domain;

public sealed class AgeRestrictionRule
{
    public Guid Id { get; } = Guid.NewGuid();
    public string Name { get; }
    public bool IsEnabled { get; private init; } = true;
    public int MinimumAge { get; private init; }
    public AgeRestrictionScopeType ScopeType { get; private init; }
    public string? ScopeId { get; private init; }

    private AgeRestrictionRule(string name, int minimumAge)
    {
        Name = name;
        MinimumAge = minimumAge;
    }

    internal AgeRestrictionRule(
        Guid id,
        string name,
        bool isEnabled,
        int minimumAge,
        AgeRestrictionScopeType scopeType,
        string? scopeId)
    {
        Id = id;
        Name = name;
        IsEnabled = isEnabled;
        MinimumAge = minimumAge;
        ScopeType = scopeType;
        ScopeId = scopeId;
    }

    public static AgeRestrictionRule Restore(
        Guid id,
        string name,
        bool isEnabled,
        int minimumAge,
        AgeRestrictionScopeType scopeType,
        string? scopeId) =>
        new(id, name, isEnabled, minimumAge, scopeType, scopeId);

    /// <summary>
    /// New rules start enabled, with ScopeType at its enum default and no ScopeId. Restore skips
    /// these checks.
    /// </summary>
    public static AgeRestrictionRule Create(string name, int minimumAge)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Age restriction rule name is required.", nameof(name));
        }
        if (minimumAge <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumAge), minimumAge, "Minimum age must be positive.");
        }
        return new AgeRestrictionRule(name, minimumAge);
    }

    public AgeRestrictionRule WithScope(AgeRestrictionScopeType scopeType, string? scopeId)
    {
        // Global drops any given id, so a rule scoped to Global by this method never carries one.
        if (scopeType != AgeRestrictionScopeType.Global && string.IsNullOrWhiteSpace(scopeId))
        {
            throw new ArgumentException("Scope id is required unless scope is Global.", nameof(scopeId));
        }

        return new AgeRestrictionRule(this)
        {
            ScopeType = scopeType,
            ScopeId = scopeType == AgeRestrictionScopeType.Global ? null : scopeId
        };
    }

    public AgeRestrictionRule Enable() => new(this) { IsEnabled = true };

    public AgeRestrictionRule Disable() => new(this) { IsEnabled = false };

    /// <summary>
    /// Unrecognized scope types apply to nothing.
    /// </summary>
    public bool AppliesToLineItem(TransactionLineItem lineItem) => ScopeType switch
    {
        AgeRestrictionScopeType.Global => true,
        AgeRestrictionScopeType.Item => ScopeContains(lineItem.ProductId),
        AgeRestrictionScopeType.Department => ScopeContains(lineItem.DepartmentId),
        AgeRestrictionScopeType.Category => ScopeContains(lineItem.CategoryId),
        _ => false
    };

    /// <summary>
    /// ScopeId is a comma-separated list whose entries are trimmed and compared case-sensitively.
    /// For example, "A1, B2" matches "B2" but not "b2". A null line-item id never matches.
    /// </summary>
    private bool ScopeContains(string? id) =>
        id is not null && (ScopeId ?? "").Split(',').Any(s => s.Trim() == id);

    /// <summary>
    /// Copies every field including Id, so the object initializers in WithScope, Enable and Disable
    /// can overwrite just the init-only properties they change.
    /// </summary>
    private AgeRestrictionRule(AgeRestrictionRule other)
    {
        Id = other.Id;
        Name = other.Name;
        IsEnabled = other.IsEnabled;
        MinimumAge = other.MinimumAge;
        ScopeType = other.ScopeType;
        ScopeId = other.ScopeId;
    }
}
