/*
 * Records one under-cost sale for auditing as an immutable object that can only be built through
 * Create, which requires a non-blank cashier id and leaves every other value unchecked. The
 * override reason and the authorizing manager are optional.
 */
using System;

namespace Dormetor.Domain
{
    /// <summary>
    /// Immutable audit record of a sale that went through under-cost protection.
    /// </summary>
    public sealed class UnderCostAuditEntry
    {
        public string CashierId { get; }
        public DateTimeOffset Timestamp { get; }
        public string? TransactionNumber { get; }
        public string? ItemLookupCode { get; }
        public decimal SellingPrice { get; }
        public decimal Cost { get; }
        /// <summary>
        /// Derived on each read and negative when the price is below cost: selling at $8 against a
        /// $10 cost gives -$2.
        /// </summary>
        public decimal MarginAmount => SellingPrice - Cost;
        public string? OverrideReason { get; }
        public string? AuthorizingManagerId { get; }

        /// <summary>
        /// Private so that Create's cashier-id check cannot be bypassed.
        /// </summary>
        private UnderCostAuditEntry(
            string cashierId,
            DateTimeOffset timestamp,
            string? transactionNumber,
            string? itemLookupCode,
            decimal sellingPrice,
            decimal cost,
            string? overrideReason,
            string? authorizingManagerId)
        {
            CashierId = cashierId;
            Timestamp = timestamp;
            TransactionNumber = transactionNumber;
            ItemLookupCode = itemLookupCode;
            SellingPrice = sellingPrice;
            Cost = cost;
            OverrideReason = overrideReason;
            AuthorizingManagerId = authorizingManagerId;
        }

        public static UnderCostAuditEntry Create(
            string cashierId,
            DateTimeOffset timestamp,
            string? transactionNumber,
            string? itemLookupCode,
            decimal sellingPrice,
            decimal cost,
            string? overrideReason = null,
            string? authorizingManagerId = null)
        {
            // Only the cashier id is checked; the transaction number and item code may be null,
            // and the prices and timestamp are stored as given.
            if (string.IsNullOrWhiteSpace(cashierId))
                throw new ArgumentException("Cashier id is required.", nameof(cashierId));

            return new UnderCostAuditEntry(
                cashierId, timestamp, transactionNumber, itemLookupCode,
                sellingPrice, cost, overrideReason, authorizingManagerId);
        }
    }
}
