namespace Dormetor.Domain;

/// <summary>
/// The Admin features that Access Control grants per POS role. Stored by name.
/// </summary>
public enum FeatureKey
{
    Rewards,
    EarnRules,
    Members,
    CustomRedemption,
    UnderCostRules,
    AgeRestrictionRules,
    TalrizoSync,
    TalrizoPricing,
    ScanData,
    AuditLog,
}
