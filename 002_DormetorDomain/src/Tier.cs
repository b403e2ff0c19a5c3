using System;
using System.Collections.Generic;
using System.Linq;

namespace Dormetor.Domain
{
    /// <summary>Named performance level within a loyalty program, gated by a lifetime earned-points threshold.</summary>
    public sealed class Tier
    {
        /// <summary>
        /// Tier thresholds are not checked for uniqueness here; when two tiers share a threshold,
        /// the one Resolve returns is whichever comes first in the input.
        /// </summary>
        public string Name { get; }
        /// <summary>Lifetime earned points required to qualify for this tier.</summary>
        public int MinimumLifetimePoints { get; }

        private Tier(string name, int minimumLifetimePoints)
        {
            Name = name;
            MinimumLifetimePoints = minimumLifetimePoints;
        }

        /// <summary>
        /// The name must not be blank and the threshold must be zero or more; a 0 threshold means
        /// every member qualifies.
        /// </summary>
        public static Tier Create(string name, int minimumLifetimePoints)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Tier name is required.", nameof(name));

            if (minimumLifetimePoints < 0)
                throw new ArgumentOutOfRangeException(nameof(minimumLifetimePoints), minimumLifetimePoints,
                    "Minimum lifetime points cannot be negative.");

            return new Tier(name, minimumLifetimePoints);
        }

        /// <summary>
        /// The highest tier whose threshold is met by <paramref name="lifetimePoints"/>,
        /// or <c>null</c> if the member qualifies for no tier.
        /// </summary>
        public static Tier? Resolve(IEnumerable<Tier> tiers, int lifetimePoints)
            => tiers
                .Where(t => lifetimePoints >= t.MinimumLifetimePoints)
                .OrderByDescending(t => t.MinimumLifetimePoints)
                .FirstOrDefault();
    }
}
