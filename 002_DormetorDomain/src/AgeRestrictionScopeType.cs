namespace Dormetor.Domain;

/// <summary>
/// Global is the default: AgeRestrictionRule.Create leaves the scope unset.
/// </summary>
public enum AgeRestrictionScopeType
{
    Global = 0,
    Item,
    Department,
    Category,
}
