using Dormetor.Domain;
using Xunit;

namespace Dormetor.Tests.Domain;

public class ProRataAllocatorTests
{
    [Theory]
    [InlineData(new[] { 1.0, 1.0, 1.0 }, 10.0, new[] { 3.33, 3.33, 3.34 })]   // the last part absorbs the remainder
    [InlineData(new[] { 3.0, 1.0 }, 10.0, new[] { 7.5, 2.5 })]                // parts keep the input order
    [InlineData(new[] { 0.0, 0.0 }, 10.0, new[] { 0.0, 0.0 })]                // zero weights hand nothing out
    [InlineData(new double[0], 10.0, new double[0])]
    public void Allocate_SplitsByWeightInCents(double[] weights, double total, double[] expected)
    {
        var parts = ProRataAllocator.Allocate(weights.Select(w => (decimal)w).ToList(), (decimal)total);

        Assert.Equal(expected.Select(e => (decimal)e), parts);
    }
}
