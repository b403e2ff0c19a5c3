namespace Dormetor.Domain;

/// <summary>
/// Stored by name; the earn rule repository reads the base rate as 'BaseRate'.
/// </summary>
public enum EarnRuleType
{
    BaseRate,
    Bonus,
}
