using Dormetor.Domain;

namespace Dormetor.Pos
{
    /// <summary>
    /// Holds a resolved Custom-type redemption with its cost already determined by the server.
    /// The discount is applied in <see cref="LoyaltyPosExtension.AdjustLineItems"/> using the
    /// real cost from <see cref="RedemptionResult.PointsUsed"/> instead of the catalog placeholder.
    /// </summary>
    public sealed class PendingCustomRedemption
    {
        /// <summary>
        /// Request and result are set once in the constructor and cannot be reassigned.
        /// </summary>
        public CustomRedemptionRequest Request { get; }
        public RedemptionResult Result { get; }

        /// <summary>
        /// The cashier who authorized THIS redemption — set only when that authorization is genuinely
        /// distinct from the person who opened the transaction. <c>null</c> means the transaction
        /// rang itself, and the sale is attributed to its <see cref="Transaction.CashierId"/> just
        /// like routine sales.
        /// </summary>
        public string AuthorizingCashierId { get; }

        /// <summary>
        /// Defaulting to null attributes the sale to the transaction's own cashier.
        /// </summary>
        public PendingCustomRedemption(CustomRedemptionRequest request, RedemptionResult result, string authorizingCashierId = null)
        {
            Request = request;
            Result = result;
            // Stored as given with no check that it differs from the transaction's cashier;
            // callers must pass null when it does not.
            AuthorizingCashierId = authorizingCashierId;
        }
    }
}
