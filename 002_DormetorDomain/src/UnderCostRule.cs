using System;
using System.Collections.Generic;
using System.Linq;

namespace Dormetor.Domain
{
    /// <summary>
    /// How below-cost sales are handled for a store.
    /// </summary>
    public enum UnderCostSaleMode
    {
        NeverAllow,
        ManagersOnly,
        PermissionBased
    }

    /// <summary>
    /// Configurable protection against selling an item below its cost. A sale is
    /// under-cost when its price falls below cost, or does not meet the minimum-margin
    /// floor. Owns only the detection rule and the response mode; the override
    /// check (<see cref="UnderCostProtectionPipeline"/>) and its audit record
    /// (<see cref="UnderCostAuditEntry"/>) build on this.
    /// </summary>
    public sealed class UnderCostRule
    {
        /// <summary>
        /// Each new rule gets a fresh Id; the With methods and Enable/Disable copy it, so every
        /// derived rule keeps the same identity.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        public UnderCostSaleMode Mode { get; }
        /// <summary>
        /// Properties use private init so only the copy-with methods can change them, and each call
        /// returns a new rule while the original stays as it was.
        /// </summary>
        public bool IsEnabled { get; private init; } = true;
        public bool RequireOverrideReason { get; private init; } = false;
        public bool LogEveryOverride { get; private init; } = true;
        public IReadOnlyList<string> StoreIds { get; private init; } = Array.Empty<string>();
        public IReadOnlyList<string> AuthorizedPosUserRoles { get; private init; } = Array.Empty<string>();
        public decimal? MinimumMarginPercent { get; private init; }
        public decimal? MinimumMarginAmount { get; private init; }

        private UnderCostRule(UnderCostSaleMode mode) => Mode = mode;

        /// <summary>
        /// Used by Restore, which keeps the stored Id and skips the range checks that the With
        /// methods apply.
        /// </summary>
        internal UnderCostRule(
            Guid id,
            UnderCostSaleMode mode,
            bool isEnabled,
            bool requireOverrideReason,
            bool logEveryOverride,
            IReadOnlyList<string> storeIds,
            IReadOnlyList<string> authorizedPosUserRoles,
            decimal? minimumMarginPercent,
            decimal? minimumMarginAmount)
        {
            Id = id;
            Mode = mode;
            IsEnabled = isEnabled;
            RequireOverrideReason = requireOverrideReason;
            LogEveryOverride = logEveryOverride;
            StoreIds = storeIds;
            AuthorizedPosUserRoles = authorizedPosUserRoles;
            MinimumMarginPercent = minimumMarginPercent;
            MinimumMarginAmount = minimumMarginAmount;
        }

        /// <summary>
        /// Copy constructor behind the With methods; it shares list references, which the With
        /// methods replace with fresh arrays.
        /// </summary>
        private UnderCostRule(UnderCostRule other)
        {
            Id = other.Id;
            Mode = other.Mode;
            IsEnabled = other.IsEnabled;
            RequireOverrideReason = other.RequireOverrideReason;
            LogEveryOverride = other.LogEveryOverride;
            StoreIds = other.StoreIds;
            AuthorizedPosUserRoles = other.AuthorizedPosUserRoles;
            MinimumMarginPercent = other.MinimumMarginPercent;
            MinimumMarginAmount = other.MinimumMarginAmount;
        }

        /// <summary>Rebuilds a rule from stored values.</summary>
        public static UnderCostRule Restore(
            Guid id,
            UnderCostSaleMode mode,
            bool isEnabled,
            bool requireOverrideReason,
            bool logEveryOverride,
            IReadOnlyList<string> storeIds,
            IReadOnlyList<string> authorizedPosUserRoles,
            decimal? minimumMarginPercent,
            decimal? minimumMarginAmount)
            => new(id, mode, isEnabled, requireOverrideReason, logEveryOverride,
                   storeIds, authorizedPosUserRoles, minimumMarginPercent, minimumMarginAmount);

        public static UnderCostRule Create(UnderCostSaleMode mode) => new(mode);

        public UnderCostRule WithRequireOverrideReason(bool requireOverrideReason)
            => new(this) { RequireOverrideReason = requireOverrideReason };

        public UnderCostRule WithLogEveryOverride(bool logEveryOverride)
            => new(this) { LogEveryOverride = logEveryOverride };

        public UnderCostRule WithStoreScope(params string[] storeIds)
            => new(this) { StoreIds = storeIds.ToArray() };

        // Role names are matched case-insensitively by IsRoleAuthorized.
        public UnderCostRule WithAuthorizedPosUserRoles(params string[] roleNames)
            => new(this) { AuthorizedPosUserRoles = roleNames.ToArray() };

        public UnderCostRule WithMinimumMarginPercent(decimal minimumMarginPercent)
        {
            // Zero is rejected, so turning off the percent floor is done by leaving it unset, not
            // by setting 0.
            if (minimumMarginPercent <= 0m || minimumMarginPercent > 100m)
                throw new ArgumentOutOfRangeException(nameof(minimumMarginPercent), minimumMarginPercent,
                    "Minimum margin percent must be between 0 (exclusive) and 100 (inclusive).");
            return new(this) { MinimumMarginPercent = minimumMarginPercent };
        }

        public UnderCostRule WithMinimumMarginAmount(decimal minimumMarginAmount)
        {
            if (minimumMarginAmount < 0m)
                throw new ArgumentOutOfRangeException(nameof(minimumMarginAmount), minimumMarginAmount,
                    "Minimum margin amount cannot be negative.");
            return new(this) { MinimumMarginAmount = minimumMarginAmount };
        }

        public UnderCostRule Disable() => new(this) { IsEnabled = false };
        public UnderCostRule Enable() => new(this) { IsEnabled = true };

        /// <summary>True when the rule is enabled and applies to the given store (or to all stores).</summary>
        public bool IsActiveForStore(string storeId)
            => IsEnabled && (StoreIds.Count == 0 || StoreIds.Contains(storeId));

        /// <summary>
        /// True when the sale is under-cost: its price falls below cost, or it fails to
        /// meet a configured minimum-margin floor.
        /// </summary>
        public bool IsUnderCost(decimal sellingPrice, decimal cost)
        {
            // Selling exactly at cost passes this check, though a margin floor may still catch it.
            if (sellingPrice < cost)
                return true;

            // A failing floor makes a sale under-cost regardless of the other floor: an
            // unconfigured floor simply never fails, so either floor alone can trigger.
            if (MinimumMarginAmount.HasValue && (sellingPrice - cost) < MinimumMarginAmount.Value)
                return true;

            if (MinimumMarginPercent.HasValue)
            {
                // Margin is taken on price, not cost: price $10 and cost $8 gives 20%. A zero
                // price counts as 0%, avoiding division by zero and always failing the positive
                // floor.
                decimal marginPercent = sellingPrice == 0m ? 0m : ((sellingPrice - cost) / sellingPrice) * 100m;
                if (marginPercent < MinimumMarginPercent.Value)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True when the cashier's role is one of the rule's authorized roles.
        /// Case-insensitive and whitespace-trimmed — a cashier whose role is committed as
        /// "Supervisor " must still match the rule's "supervisor". An empty or null
        /// cashier role is never authorized, and an empty allow-list authorizes no one.
        /// </summary>
        public static bool IsRoleAuthorized(string? cashierPosUserRole, IReadOnlyList<string> authorizedRoles)
        {
            // The blank check comes first, so Trim below is never called on null.
            if (string.IsNullOrWhiteSpace(cashierPosUserRole) || authorizedRoles.Count == 0)
                return false;

            string trimmedCashierRole = cashierPosUserRole.Trim();
            return authorizedRoles.Any(role =>
                string.Equals(role.Trim(), trimmedCashierRole, StringComparison.OrdinalIgnoreCase));
        }
    }
}
