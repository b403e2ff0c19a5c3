/*
 * Two bonus kinds; with no explicit values, Multiplier is zero.
 */
namespace Dormetor.Domain;

public enum EarnBonusType
{
    Multiplier,
    FlatPointsPerUnit,
}
