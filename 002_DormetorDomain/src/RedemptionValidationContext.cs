/*
 * Carries everything a validator needs to check a redemption: the redemption context, the time to
 * check against, the member's available points, the transaction number, usage counts and the
 * rewards already applied. Transaction and Reward simply read through to the wrapped context.
 */
namespace Dormetor.Domain;

public sealed class RedemptionValidationContext
{
    /// <summary>
    /// If the caller leaves out the usage counts, they default to zero, which is treated as no
    /// earlier use.
    /// </summary>
    public RedemptionValidationContext(
        RedemptionContext redemptionContext,
        DateTimeOffset asOf,
        int availablePoints,
        string transactionNumber,
        int usageCountPerMember = 0,
        int usageCountGlobal = 0,
        int usageCountPerDay = 0,
        IReadOnlyList<Reward>? alreadyAppliedRewards = null)
    {
        RedemptionContext = redemptionContext;
        AsOf = asOf;
        AvailablePoints = availablePoints;
        TransactionNumber = transactionNumber;
        UsageCountPerMember = usageCountPerMember;
        UsageCountGlobal = usageCountGlobal;
        UsageCountPerDay = usageCountPerDay;
        // A null list becomes an empty array, so validators can loop over AlreadyAppliedRewards
        // without checking for null.
        AlreadyAppliedRewards = alreadyAppliedRewards ?? Array.Empty<Reward>();
    }

    public RedemptionContext RedemptionContext { get; }
    public DateTimeOffset AsOf { get; }
    public int AvailablePoints { get; }
    public string TransactionNumber { get; }
    public int UsageCountPerMember { get; }
    public int UsageCountGlobal { get; }
    public int UsageCountPerDay { get; }
    public IReadOnlyList<Reward> AlreadyAppliedRewards { get; }

    public TransactionSnapshot Transaction => RedemptionContext.Transaction;
    public Reward Reward => RedemptionContext.Reward;
}
