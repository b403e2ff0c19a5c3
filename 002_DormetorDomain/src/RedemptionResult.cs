/*
 * Holds the result of applying a reward: the discount amount, a description and any adjustments to
 * individual lines. The constructor is private, so a result can only be made through the two
 * Discount factories.
 */
namespace Dormetor.Domain;

public sealed class RedemptionResult
{
    private RedemptionResult(
        decimal discountAmount,
        IReadOnlyList<LineItemAdjustment> lineItemAdjustments,
        string description)
    {
        DiscountAmount = discountAmount;
        LineItemAdjustments = lineItemAdjustments;
        Description = description;
    }

    /// <summary>
    /// This form sets the line adjustments to an empty array, so LineItemAdjustments is not null
    /// when this factory is used.
    /// </summary>
    public static RedemptionResult Discount(
        decimal discountAmount,
        string description) =>
        new(discountAmount, Array.Empty<LineItemAdjustment>(), description);

    public static RedemptionResult Discount(
        decimal discountAmount,
        string description,
        IReadOnlyList<LineItemAdjustment> lineItemAdjustments) =>
        new(discountAmount, lineItemAdjustments, description);

    public decimal DiscountAmount { get; }
    public IReadOnlyList<LineItemAdjustment> LineItemAdjustments { get; }
    public string Description { get; }
}
