/*
 * Splits a total into parts in proportion to the given weights, rounding each part to cents. The
 * last part takes whatever is left over, so the parts add up to the total rounded to cents.
 */
namespace Dormetor.Domain;

public static class ProRataAllocator
{
    public static IReadOnlyList<decimal> Allocate(IReadOnlyList<decimal> weights, decimal total)
    {
        if (weights.Count == 0)
            return Array.Empty<decimal>();

        var weightSum = weights.Sum();
        // A zero or negative sum of weights gives zero for every slot, which also avoids dividing
        // by zero.
        if (weightSum <= 0m)
            return weights.Select(_ => 0m).ToList();

        var allocations = new decimal[weights.Count];
        var running = 0m;

        for (var i = 0; i < weights.Count - 1; i++)
        {
            var share = Math.Round(total * (weights[i] / weightSum), 2, MidpointRounding.AwayFromZero);
            allocations[i] = share;
            running += share;
        }

        // Example: splitting a total of 10 over weights 1, 1, 1 gives 3.33 and 3.33, then 10 -
        // 6.66 = 3.34 for the last slot.
        allocations[weights.Count - 1] = Math.Round(total - running, 2, MidpointRounding.AwayFromZero);

        return allocations;
    }
}
