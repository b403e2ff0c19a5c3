/*
 * Holds the transaction, the reward and an optional chosen product that a redemption is evaluated
 * against; it stores them without checking any of them.
 */
namespace Dormetor.Domain;

public sealed class RedemptionContext
{
    public RedemptionContext(
        TransactionSnapshot transaction,
        Reward reward,
        string? selectedProductId = null)
    {
        Transaction = transaction;
        Reward = reward;
        SelectedProductId = selectedProductId;
    }

    public TransactionSnapshot Transaction { get; }
    public Reward Reward { get; }
    public string? SelectedProductId { get; }
}
