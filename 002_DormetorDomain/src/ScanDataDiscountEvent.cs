/*
 * Immutable record of one provider's discounts on a transaction, exposing their combined total.
 */
using System;

namespace Dormetor.Domain;

public sealed record ScanDataDiscountEvent(
    Guid Id,
    int TransactionNumber,
    DateTime TransactionDate,
    TimeSpan TransactionTime,
    string Provider,
    decimal MultipackDiscountAmount,
    decimal LoyaltyDiscountAmount,
    string? LoyaltyId,
    string? CustomerName)
{
    /// <summary>
    /// Recomputed on each read; 1.50 + 0.75 gives 2.25.
    /// </summary>
    public decimal TotalDiscountAmount
        => MultipackDiscountAmount + LoyaltyDiscountAmount;
}
