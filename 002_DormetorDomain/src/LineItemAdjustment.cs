namespace Dormetor.Domain;

/// <summary>
/// A single per-line discount carried by <see cref="RedemptionResult"/> — the value the
/// outcome decrements off a specific product line.
/// </summary>
public sealed class LineItemAdjustment
{
    /// <summary>
    /// The <see cref="TransactionLineItem.ProductId"/> this adjustment decrements.
    /// </summary>
    public string ProductId { get; }

    /// <summary>
    /// The dollars to deduct from this line's <see cref="TransactionLineItem.ExtendedPrice"/>.
    /// Not validated by this type.
    /// </summary>
    public decimal Amount { get; }

    /// <summary>
    /// No checks are made; the calculator caps amounts so a line is never discounted past its
    /// extended price.
    /// </summary>
    public LineItemAdjustment(string productId, decimal amount)
    {
        ProductId = productId;
        Amount = amount;
    }
}
