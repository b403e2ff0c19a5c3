/*
 * Holds one finished Custom Redemption as get-only values fixed at construction. The private
 * constructor is reached only through Create, which mints a new Id, and Restore, which reuses a
 * stored one. A record rebuilt through Restore therefore keeps the same LedgerReference. Neither
 * path checks its arguments: scope, amounts, points and identifiers are stored exactly as passed,
 * and CreatedAt is whatever the caller supplies rather than the current clock.
 */
namespace Dormetor.Domain;

using System;

/// <summary>
/// Domain-side record of one completed Custom Redemption — an immutable audit
/// record whose Id is minted by the Create factory.
/// </summary>
public sealed class CustomRedemptionRecord
{
    /// <summary>
    /// Fixed for the record's life. LedgerReference is built from it, so restoring with a stored Id
    /// gives back the same CUSTOM:{Id} string.
    /// </summary>
    public Guid Id { get; }
    public CustomRedemptionScope Scope { get; }
    /// <summary>
    /// Nullable and unchecked; nothing in this class ties whether these are present to the value of
    /// Scope.
    /// </summary>
    public string? ProductId { get; }
    public string? ItemDescription { get; }
    public decimal Quantity { get; }
    /// <summary>
    /// ValueCovered, PointsUsed and Quantity are stored as given; nothing here compares them with
    /// one another or with a request.
    /// </summary>
    public decimal ValueCovered { get; }
    public int PointsUsed { get; }
    public string TransactionNumber { get; }
    public string MemberAccountNumber { get; }
    public string AuthorizingCashierId { get; }
    public DateTimeOffset CreatedAt { get; }

    /// <summary>
    /// Ledger reference string for this record — `"CUSTOM:{Id}"`.
    /// </summary>
    public string LedgerReference => $"CUSTOM:{Id}";

    /// <summary>
    /// Private, so every instance comes from Create or Restore; it copies each argument straight
    /// into its property with no validation.
    /// </summary>
    private CustomRedemptionRecord(
        Guid id,
        CustomRedemptionScope scope,
        string? productId,
        string? itemDescription,
        decimal quantity,
        decimal valueCovered,
        int pointsUsed,
        string transactionNumber,
        string memberAccountNumber,
        string authorizingCashierId,
        DateTimeOffset createdAt)
    {
        Id = id;
        Scope = scope;
        ProductId = productId;
        ItemDescription = itemDescription;
        Quantity = quantity;
        ValueCovered = valueCovered;
        PointsUsed = pointsUsed;
        TransactionNumber = transactionNumber;
        MemberAccountNumber = memberAccountNumber;
        AuthorizingCashierId = authorizingCashierId;
        CreatedAt = createdAt;
    }

    /// <summary>
    /// Creates a new record, ALWAYS minting a fresh `Guid.NewGuid()` Id.
    /// </summary>
    public static CustomRedemptionRecord Create(
        CustomRedemptionScope scope,
        string? productId,
        string? itemDescription,
        decimal quantity,
        decimal valueCovered,
        int pointsUsed,
        string transactionNumber,
        string memberAccountNumber,
        string authorizingCashierId,
        DateTimeOffset createdAt)
        => new(
            id: Guid.NewGuid(),
            scope: scope,
            productId: productId,
            itemDescription: itemDescription,
            quantity: quantity,
            valueCovered: valueCovered,
            pointsUsed: pointsUsed,
            transactionNumber: transactionNumber,
            memberAccountNumber: memberAccountNumber,
            authorizingCashierId: authorizingCashierId,
            createdAt: createdAt);

    /// <summary>
    /// Rebuilds a record with an existing <paramref name="id"/>.
    /// </summary>
    public static CustomRedemptionRecord Restore(
        Guid id,
        CustomRedemptionScope scope,
        string? productId,
        string? itemDescription,
        decimal quantity,
        decimal valueCovered,
        int pointsUsed,
        string transactionNumber,
        string memberAccountNumber,
        string authorizingCashierId,
        DateTimeOffset createdAt)
        => new(
            id: id,
            scope: scope,
            productId: productId,
            itemDescription: itemDescription,
            quantity: quantity,
            valueCovered: valueCovered,
            pointsUsed: pointsUsed,
            transactionNumber: transactionNumber,
            memberAccountNumber: memberAccountNumber,
            authorizingCashierId: authorizingCashierId,
            createdAt: createdAt);
}
