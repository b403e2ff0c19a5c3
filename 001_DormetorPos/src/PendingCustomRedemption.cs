using Dormetor.Domain;

namespace Dormetor.Pos
{
    /// <summary>
    /// Holds a custom redemption whose discount is already applied to the sale, so it can be
    /// reversed on customer clear or recorded with its points on post.
    /// </summary>
    public sealed class PendingCustomRedemption
    {
        /// <summary>
        /// Request and result are set once in the constructor and cannot be reassigned.
        /// </summary>
        public CustomRedemptionRequest Request { get; }
        public RedemptionResult Result { get; }

        /// <summary>
        /// The cashier who authorized THIS redemption. <c>null</c> means the transaction rang
        /// itself, and the sale is attributed to the transaction's own cashier just like routine
        /// sales.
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
