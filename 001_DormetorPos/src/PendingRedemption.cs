using Dormetor.Domain;

namespace Dormetor.Pos
{
    /// <summary>
    /// A redemption whose discount is already applied to the sale, kept until customer clear or post.
    /// </summary>
    public sealed class PendingRedemption
    {
        public Reward Reward { get; }
        public RedemptionResult Result { get; }

        /// <summary>
        /// Arguments are stored unchecked, so a null reward or result is only found when customer
        /// clear or post reads it.
        /// </summary>
        public PendingRedemption(Reward reward, RedemptionResult result)
        {
            Reward = reward;
            Result = result;
        }
    }
}
