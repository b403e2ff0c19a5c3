/*
 * Implements five reward types as strategies, each with a RewardType key, a Validate that checks
 * the reward's configuration (and, for most, the basket), and an Apply that turns the reward into
 * a discount total plus per-product LineItemAdjustment entries. Apply reads nullable reward fields
 * with the null-forgiving operator, and some Apply methods pick a line with First, so they rely on
 * Validate having passed for the same context. Line eligibility comes from
 * Reward.IsLineItemEligible everywhere except FreeItemStrategy, which matches RewardProductIds.
 * The two discounts that are spread over several lines hand their total to ProRataAllocator and
 * pair the returned amounts with the eligible lines by position.
 */
using System.Linq;

namespace Dormetor.Domain
{
    public sealed class BuyXGetYPointsStrategy : IRedemptionStrategy
    {
        public string RewardType => "BuyXGetYPoints";

        /// <summary>
        /// A full group of buy plus get units is required: buy 2 get 1 fails with 2 eligible units
        /// and passes with 3.
        /// </summary>
        public ValidationResult Validate(RedemptionContext context)
        {
            if (context.Reward.BuyQuantity is null || context.Reward.GetQuantity is null)
                return ValidationResult.Failure("Reward has no buy/get quantities configured.");

            int eligibleQty = EligibleQuantity(context);
            int needed = context.Reward.BuyQuantity.Value + context.Reward.GetQuantity.Value;

            if (eligibleQty < needed)
                return ValidationResult.Failure($"Basket has {eligibleQty} eligible units; this reward needs at least {needed}.");

            return ValidationResult.Success();
        }

        public RedemptionResult Apply(RedemptionContext context)
        {
            // Apply assumes Validate passed, so both quantities are non-null and the group size is
            // positive.
            int eligibleQty = EligibleQuantity(context);
            int groupSize = context.Reward.BuyQuantity!.Value + context.Reward.GetQuantity!.Value;
            // Only whole groups earn free units: buy 2 get 1 with 7 eligible units gives 7 / 3 = 2
            // groups and 2 free units, and integer division drops the seventh unit.
            int freeUnits = (eligibleQty / groupSize) * context.Reward.GetQuantity.Value;

            // Every free unit is priced at the lowest eligible unit price; because OrderBy is
            // stable, a tie goes to the earliest such line in basket order.
            var cheapest = context.Transaction.LineItems
                .Where(context.Reward.IsLineItemEligible)
                .OrderBy(li => li.UnitPrice)
                .First();

            decimal discount = freeUnits * cheapest.UnitPrice;
            // The discount is capped at that one line's extended price: 2 free units at $3 against
            // a cheapest line holding a single $3 unit gives $3, not $6, and the single adjustment
            // names only that product.
            if (discount > cheapest.ExtendedPrice)
                discount = cheapest.ExtendedPrice;

            var adjustment = new LineItemAdjustment(cheapest.ProductId, discount);
            return RedemptionResult.Discount(
                discount,
                $"Buy {context.Reward.BuyQuantity} get {context.Reward.GetQuantity} - {context.Reward.Name}",
                new[] { adjustment });
        }

        /// <summary>
        /// Sums the quantities of eligible lines and floors the total, so weighed quantities such
        /// as 1.5 + 1.2 = 2.7 count as 2 units.
        /// </summary>
        private static int EligibleQuantity(RedemptionContext context)
        {
            decimal qty = context.Transaction.LineItems
                .Where(context.Reward.IsLineItemEligible)
                .Sum(li => li.Quantity);

            return (int)decimal.Floor(qty);
        }
    }

    public sealed class FixedDollarDiscountStrategy : IRedemptionStrategy
    {
        public string RewardType => "FixedDollarDiscount";

        public ValidationResult Validate(RedemptionContext context)
        {
            if (context.Reward.DollarValue is null)
                return ValidationResult.Failure("Reward has no dollar value configured.");

            bool hasEligible = context.Transaction.LineItems.Any(context.Reward.IsLineItemEligible);
            if (!hasEligible)
                return ValidationResult.Failure("Transaction contains no eligible items for this reward.");

            return ValidationResult.Success();
        }

        public RedemptionResult Apply(RedemptionContext context)
        {
            var eligible = context.Transaction.LineItems.Where(context.Reward.IsLineItemEligible).ToList();
            decimal eligibleSubtotal = eligible.Sum(li => li.ExtendedPrice);

            // Two caps apply in order, the eligible subtotal and then the reward's maximum: $10
            // off an eligible $8 gives $8, and a $5 maximum lowers that to $5.
            decimal discount = context.Reward.DollarValue!.Value;
            if (discount > eligibleSubtotal) discount = eligibleSubtotal;
            if (context.Reward.MaximumDiscountValue is { } cap && discount > cap) discount = cap;

            // The allocator gets the extended prices in the same order as eligible, and Zip pairs
            // its amounts back to lines by position, stopping at the shorter list.
            var amounts = ProRataAllocator.Allocate(eligible.Select(li => li.ExtendedPrice).ToList(), discount);

            var adjustments = eligible
                .Zip(amounts, (li, amount) => new LineItemAdjustment(li.ProductId, amount))
                .ToList();

            // The reported total is the capped discount, while the description shows the
            // configured DollarValue.
            return RedemptionResult.Discount(
                discount,
                $"${context.Reward.DollarValue} off - {context.Reward.Name}",
                adjustments);
        }
    }

    public sealed class FreeItemFromCategoryStrategy : IRedemptionStrategy
    {
        public string RewardType => "FreeItemFromCategory";

        public ValidationResult Validate(RedemptionContext context)
        {
            // An empty category list fails here, even though whether a line is eligible is decided
            // by IsLineItemEligible.
            if (context.Reward.EligibleCategoryIds.Count == 0)
                return ValidationResult.Failure("Reward has no eligible category configured.");

            bool hasEligible = context.Transaction.LineItems.Any(context.Reward.IsLineItemEligible);
            if (!hasEligible)
                return ValidationResult.Failure("Transaction contains no items from this reward's eligible category.");

            // A cashier's selection must be a line that is both that product and eligible; with no
            // selection, any eligible line satisfies the check.
            if (context.SelectedProductId is { } selected &&
                !context.Transaction.LineItems.Any(li => li.ProductId == selected && context.Reward.IsLineItemEligible(li)))
                return ValidationResult.Failure("The selected product is not an eligible item in this transaction.");

            return ValidationResult.Success();
        }

        public RedemptionResult Apply(RedemptionContext context)
        {
            var eligible = context.Transaction.LineItems.Where(context.Reward.IsLineItemEligible);

            TransactionLineItem pick;
            // Validate has checked that a cashier-chosen product is an eligible line.
            if (context.SelectedProductId is { } selected)
            {
                pick = eligible.First(li => li.ProductId == selected);
            }
            else
            {
                // With no selection, the eligible line with the lowest unit price is chosen, and
                // only one unit of it is discounted, whatever the line's quantity.
                pick = eligible.OrderBy(li => li.UnitPrice).First();
            }

            var adjustment = new LineItemAdjustment(pick.ProductId, pick.UnitPrice);
            return RedemptionResult.Discount(
                pick.UnitPrice,
                $"Free item from category - {context.Reward.Name}",
                new[] { adjustment });
        }
    }

    public sealed class FreeItemStrategy : IRedemptionStrategy
    {
        public string RewardType => "FreeItem";

        public ValidationResult Validate(RedemptionContext context)
        {
            // Only the configuration is checked here; the basket is not searched for a reward
            // product.
            if (context.Reward.RewardProductIds.Count == 0)
                return ValidationResult.Failure("Reward has no reward products configured.");

            return ValidationResult.Success();
        }

        public RedemptionResult Apply(RedemptionContext context)
        {
            // Takes the first line in basket order whose product is in RewardProductIds and frees
            // one unit at its unit price.
            var freeItem = context.Transaction.LineItems
                .First(li => context.Reward.RewardProductIds.Contains(li.ProductId));

            var adjustment = new LineItemAdjustment(freeItem.ProductId, freeItem.UnitPrice);
            return RedemptionResult.Discount(
                freeItem.UnitPrice,
                $"Free item - {context.Reward.Name}",
                new[] { adjustment });
        }
    }

    public sealed class PercentageDiscountStrategy : IRedemptionStrategy
    {
        public string RewardType => "PercentageDiscount";

        public ValidationResult Validate(RedemptionContext context)
        {
            if (context.Reward.PercentValue is null)
                return ValidationResult.Failure("Reward has no percent value configured.");

            bool hasEligible = context.Transaction.LineItems.Any(context.Reward.IsLineItemEligible);
            if (!hasEligible)
                return ValidationResult.Failure("Transaction contains no eligible items for this reward.");

            return ValidationResult.Success();
        }

        public RedemptionResult Apply(RedemptionContext context)
        {
            var eligible = context.Transaction.LineItems.Where(context.Reward.IsLineItemEligible).ToList();
            decimal eligibleSubtotal = eligible.Sum(li => li.ExtendedPrice);

            // PercentValue is in whole percent: 15 on an eligible subtotal of $40 gives $6 before
            // the cap; the result is rounded to cents, as the allocator's parts are.
            decimal discount = Math.Round(eligibleSubtotal * (context.Reward.PercentValue!.Value / 100m), 2, MidpointRounding.AwayFromZero);
            // The maximum is applied after rounding: 15% of $40 is $6, which a $5 maximum cuts to
            // $5.
            if (context.Reward.MaximumDiscountValue is { } cap && discount > cap) discount = cap;

            // Split as in the fixed-dollar strategy, with one allocated amount per eligible line
            // paired by position.
            var amounts = ProRataAllocator.Allocate(eligible.Select(li => li.ExtendedPrice).ToList(), discount);

            var adjustments = eligible
                .Zip(amounts, (li, amount) => new LineItemAdjustment(li.ProductId, amount))
                .ToList();

            return RedemptionResult.Discount(
                discount,
                $"{context.Reward.PercentValue}% off - {context.Reward.Name}",
                adjustments);
        }
    }
}
