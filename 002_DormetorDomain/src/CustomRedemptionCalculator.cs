namespace Dormetor.Domain;

using System;
using System.Linq;

/// <summary>
/// Pure calculator for the Custom Redemption three-scope flow: applies an
/// operator-specified discount amount against a line's (or the whole transaction's)
/// existing price.
/// </summary>
public static class CustomRedemptionCalculator
{
    /// <summary>
    /// Applies <paramref name="request"/> against <paramref name="transaction"/>:
    ///
    ///   * `Item` — the FIRST line item whose ProductId matches `request.ProductId`,
    ///     discounted by `min(request.ValueToCover, LineItem.ExtendedPrice)`.
    ///   * `EntireQuantity` — same target and amount as `Item`; only the description
    ///     differs, noting the entire quantity.
    ///   * `Transaction` — computes the subtotal over every line item with a positive
    ///     ExtendedPrice, discounts it by `min(request.ValueToCover, subtotal)`, and
    ///     splits that discount pro rata across the qualifying lines.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="request"/>'s Scope isn't one of the three Custom-Redemption scopes.
    /// </exception>
    public static RedemptionResult Calculate(CustomRedemptionRequest request, TransactionSnapshot transaction) => request.Scope switch
    {
        CustomRedemptionScope.Item or CustomRedemptionScope.EntireQuantity => CalculateForLine(request, transaction),
        CustomRedemptionScope.Transaction => CalculateForTransaction(request, transaction),
        _ => throw new ArgumentOutOfRangeException(nameof(request), request.Scope, "Unknown redemption scope."),
    };

    private static RedemptionResult CalculateForLine(CustomRedemptionRequest request, TransactionSnapshot transaction)
    {
        // Only the first matching line is discounted, even if the same product appears on several
        // lines.
        var match = transaction.LineItems.FirstOrDefault(li => li.ProductId == request.ProductId);
        // A missing line means the item acted on is no longer on the transaction.
        if (match is null)
        {
            throw new InvalidOperationException(
                $"Product '{request.ProductId}' is no longer on the transaction.");
        }

        // Capping at the line's extended price keeps the discount from taking the line below zero,
        // e.g. 10.00 requested on a 7.50 line gives 7.50.
        var requestedValue = Math.Min(request.ValueToCover, match.ExtendedPrice);
        // ProductId is non-null here because the request constructor rejects a blank product id
        // for non-Transaction scopes.
        var adjustments = new[] { new LineItemAdjustment(request.ProductId!, requestedValue) };
        var description = request.Scope == CustomRedemptionScope.EntireQuantity
            ? $"Custom point redemption - {request.ItemDescription} (entire quantity)"
            : $"Custom point redemption - {request.ItemDescription}";
        return RedemptionResult.Discount(requestedValue, description, adjustments);
    }

    private static RedemptionResult CalculateForTransaction(CustomRedemptionRequest request, TransactionSnapshot transaction)
    {
        // Only lines with a positive extended price qualify.
        var qualifying = transaction.LineItems.Where(li => li.ExtendedPrice > 0m).ToList();
        // With no priced lines there is nothing to spread, so a zero discount with no adjustments
        // is returned instead of dividing by a zero subtotal.
        if (qualifying.Count == 0)
        {
            return RedemptionResult.Discount(0m,
                "Custom point redemption - entire transaction",
                Array.Empty<LineItemAdjustment>());
        }

        var transactionSubtotal = qualifying.Sum(li => li.ExtendedPrice);
        // Capped at the subtotal, e.g. 50.00 requested against lines of 20.00 and 10.00 covers
        // 30.00.
        var requestedValue = Math.Min(request.ValueToCover, transactionSubtotal);
        // Shares come back in the order of the input prices, which the Zip below relies on to pair
        // each share with its line.
        var shares = ProRataAllocator.Allocate(qualifying.Select(li => li.ExtendedPrice).ToList(), requestedValue);
        var adjustments = qualifying
            .Zip(shares, (li, amount) => new LineItemAdjustment(li.ProductId, amount))
            .ToList();
        return RedemptionResult.Discount(requestedValue,
            "Custom point redemption - entire transaction",
            adjustments);
    }
}
