using Dormetor.Domain;

namespace Dormetor.Pos
{
    /// <summary>
    /// A resolved redemption queued for the next sale's adjust pass.
    /// </summary>
    public sealed class PendingRedemption
    {
        public Reward Reward { get; }
        public RedemptionResult Result { get; }

        /// <summary>
        /// Arguments are stored unchecked, so a null reward or result is only found when the adjust
        /// pass reads it.
        /// </summary>
        public PendingRedemption(Reward reward, RedemptionResult result)
        {
            Reward = reward;
            Result = result;
        }
    }
}
