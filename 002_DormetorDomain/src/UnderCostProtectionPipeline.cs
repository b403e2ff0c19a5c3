namespace Dormetor.Domain
{
    /// <summary>
    /// Input to <see cref="UnderCostProtectionPipeline"/>: the rule in effect, the store
    /// being sold from, the sale's price and cost, and the authorization context the
    /// caller has established.
    /// </summary>
    public sealed class UnderCostOverrideContext
    {
        /// <summary>
        /// The rule's mode and flags decide the result; the two booleans are trusted as the caller
        /// set them.
        /// </summary>
        public UnderCostRule Rule { get; }
        public string StoreId { get; }
        public decimal SellingPrice { get; }
        public decimal Cost { get; }
        public bool HasOverridePermission { get; }
        public bool IsManagerAuthorized { get; }
        public string? OverrideReason { get; }

        public UnderCostOverrideContext(
            UnderCostRule rule,
            string storeId,
            decimal sellingPrice,
            decimal cost,
            bool hasOverridePermission = false,
            bool isManagerAuthorized = false,
            string? overrideReason = null)
        {
            Rule = rule;
            StoreId = storeId;
            SellingPrice = sellingPrice;
            Cost = cost;
            HasOverridePermission = hasOverridePermission;
            IsManagerAuthorized = isManagerAuthorized;
            OverrideReason = overrideReason;
        }
    }

    /// <summary>
    /// Decides whether a sale may proceed given an <see cref="UnderCostRule"/>. A sale is
    /// only evaluated when the rule is active for its store AND the price is actually
    /// under-cost; otherwise it always proceeds. Under-cost sales are then gated by the
    /// rule's mode, and — if required — by a non-empty override reason.
    /// </summary>
    public sealed class UnderCostProtectionPipeline
    {
        public ValidationResult Validate(UnderCostOverrideContext context)
        {
            // Order matters: an inactive rule or a sale that is not under-cost passes before the
            // mode is consulted, so NeverAllow only blocks sales that really are under cost.
            if (!context.Rule.IsActiveForStore(context.StoreId))
                return ValidationResult.Success();

            if (!context.Rule.IsUnderCost(context.SellingPrice, context.Cost))
                return ValidationResult.Success();

            // The reason is checked only once the mode allows the sale, so the mode's failure
            // message wins when both would fail.
            var modeResult = ValidateMode(context);
            if (!modeResult.IsValid)
                return modeResult;

            return ValidateOverrideReason(context);
        }

        private static ValidationResult ValidateMode(UnderCostOverrideContext context)
            => context.Rule.Mode switch
            {
                UnderCostSaleMode.NeverAllow =>
                    ValidationResult.Failure("Below-cost sales are never allowed."),
                UnderCostSaleMode.ManagersOnly =>
                    context.IsManagerAuthorized
                        ? ValidationResult.Success()
                        : ValidationResult.Failure("Below-cost sale requires manager override authorization."),
                UnderCostSaleMode.PermissionBased =>
                    context.HasOverridePermission
                        ? ValidationResult.Success()
                        : ValidationResult.Failure("Below-cost sale requires the override permission."),
                _ => ValidationResult.Failure($"Unknown under-cost sale mode '{context.Rule.Mode}'.")
            };

        private static ValidationResult ValidateOverrideReason(UnderCostOverrideContext context)
        {
            if (!context.Rule.RequireOverrideReason)
                return ValidationResult.Success();

            // A whitespace-only reason counts as missing.
            return string.IsNullOrWhiteSpace(context.OverrideReason)
                ? ValidationResult.Failure("An override reason is required for this below-cost sale.")
                : ValidationResult.Success();
        }
    }
}
