namespace Dormetor.Domain;

using System;

/// <summary>
/// Operator's validated request for a Custom Redemption: which scope to apply the
/// discount at, the target line's product id and description (for
/// `Item`/`EntireQuantity` only), the cap on how much value the operator wants
/// covered, and the points cost of this redemption. The constructor enforces this
/// type's invariants eagerly, so `CustomRedemptionCalculator.Calculate` trusts an
/// existing instance without re-checking.
/// </summary>
public sealed class CustomRedemptionRequest
{
    public CustomRedemptionScope Scope { get; }
    public string? ProductId { get; }
    public string? ItemDescription { get; }
    public decimal Quantity { get; }
    /// <summary>
    /// Always greater than zero; the calculator caps it at the line price or subtotal.
    /// </summary>
    public decimal ValueToCover { get; }
    /// <summary>
    /// Whole positive points (no upper bound enforced here).
    /// </summary>
    public int PointsToUse { get; }

    /// <summary>
    /// Quantity defaults to zero and is not validated; product id and description may be null only
    /// for Transaction scope.
    /// </summary>
    public CustomRedemptionRequest(
        CustomRedemptionScope scope,
        decimal valueToCover,
        int pointsToUse,
        string? productId = null,
        string? itemDescription = null,
        decimal quantity = 0m)
    {
        if (valueToCover <= 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(valueToCover), valueToCover, "Value to cover must be positive.");
        }

        if (pointsToUse <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pointsToUse), pointsToUse, "Points to use must be positive.");
        }

        // Any scope other than Transaction, including an undefined enum value, needs a product id,
        // since the line calculation searches by it.
        if (scope != CustomRedemptionScope.Transaction && string.IsNullOrWhiteSpace(productId))
        {
            throw new ArgumentException("Item/EntireQuantity scope requires a product id.", nameof(productId));
        }

        Scope = scope;
        ProductId = productId;
        ItemDescription = itemDescription;
        Quantity = quantity;
        ValueToCover = valueToCover;
        PointsToUse = pointsToUse;
    }
}
