using System.Collections.Generic;
using System.Linq;
using RetailHero.POS.Core.Shared.Contracts.Models;
using RetailHero.POS.Core.Shared.Enumerations;
using Dormetor.Domain;

namespace Dormetor.Pos
{
    /// <summary>
    /// Applies per-line loyalty discounts to a transaction and reports which cart lines the
    /// discounts actually hit.
    ///
    /// <para>Adjustments are matched to cart lines by product id, so only lines that really
    /// exist in the transaction receive a discount.</para>
    /// </summary>
    public static class DiscountApplier
    {
        /// <summary>
        /// Maps each <paramref name="adjustments"/> entry to the cart line it applies to, using
        /// the supplied <paramref name="realLines"/> map of product id -&gt; actual line object.
        ///
        /// <para>Pure and stateless, so it is unit-testable without a live POS.</para>
        /// </summary>
        /// <param name="adjustments">One per distinct product in the transaction.</param>
        /// <param name="realLines">
        /// Every non-discount cart line, paired with its product id. Product ids must be
        /// distinct.
        /// </param>
        /// <returns>
        /// The matched (line, amount) pairs. Adjustments whose product isn't on any real line are
        /// dropped silently — there is nothing to attach them to.
        /// </returns>
        public static IReadOnlyList<(object Line, decimal Amount)> MatchAdjustmentsToLines(
            IReadOnlyList<LineItemAdjustment> adjustments,
            IReadOnlyList<(string ProductId, object Line)> realLines)
        {
            // ToDictionary throws ArgumentException on a duplicate product id, so two real lines
            // sharing a product id fail the whole match rather than picking one.
            var lookup = realLines.ToDictionary(l => l.ProductId, l => l.Line);
            var matched = new List<(object Line, decimal Amount)>();

            // Output keeps the order of the adjustments; an adjustment with no matching line adds
            // nothing, so the result may be shorter than the input.
            foreach (var adj in adjustments)
            {
                // Duplicate adjustments for one product both match the same line and yield two
                // pairs for it.
                if (lookup.TryGetValue(adj.ProductId, out var line))
                    matched.Add((line, adj.Amount));
            }

            return matched;
        }

        /// <summary>
        /// Applies each (line, amount) pair as a discount against the transaction.
        ///
        /// <para>A manually-discounted or manually-priced line gets a <em>price</em> override
        /// instead of a discount, so the cashier's manual change is not overwritten.</para>
        /// </summary>
        public static void ApplyToTransaction(
            ITransaction transaction,
            IReadOnlyList<(object Line, decimal Amount)> matches,
            IReasonCode? reasonCode)
        {
            foreach (var (line, amount) in matches)
            {
                // Zero or negative amounts are skipped, so this pass never raises a price or
                // clears a discount.
                if (amount <= 0) continue;

                // The cast throws InvalidCastException for any line object that is not an
                // ITransactionItem.
                var txItem = (ITransactionItem)line;
                // For manual lines the loyalty amount (a line amount) comes off the current
                // effective unit price per unit, e.g. 12.50 effective minus 2.00 on one unit gives a
                // manual price of 10.50. Nothing stops the result going below zero when the amount
                // exceeds the price.
                if (txItem.IsManuallyDiscount || txItem.IsPriceManuallySet)
                {
                    // Override the line price down by the loyalty amount.
                    var newPrice = txItem.EffectivePrice - amount / (decimal)txItem.Quantity;
                    // The reason code is passed only when one was given, so the overload without
                    // it is used otherwise.
                    if (reasonCode != null)
                        transaction.TransactionItem_SetPriceManual(txItem, newPrice, reasonCode);
                    else
                        transaction.TransactionItem_SetPriceManual(txItem, newPrice);
                }
                else
                {
                    // Absolute means the amount is a currency value, not a percentage.
                    if (reasonCode != null)
                        transaction.TransactionItem_SetDiscount(txItem, DiscountItemMethod.Absolute, amount, reasonCode);
                    else
                        transaction.TransactionItem_SetDiscount(txItem, DiscountItemMethod.Absolute, amount);
                }
            }
        }
    }
}
