/*
 * Checks DiscountApplier and TransactionSnapshotMapper against fakes of the host's POS interfaces.
 * A DispatchProxy stands in for ITransaction and records each call with its arguments. The tests
 * therefore assert which transaction methods the applier calls, with what arguments and how often,
 * rather than any resulting sale state.
 */
using System.Reflection;
using Dormetor.Domain;
using Dormetor.Pos;
using RetailHero.POS.Core.Shared.Contracts.Models;
using RetailHero.POS.Core.Shared.Enumerations;
using Xunit;

namespace Dormetor.Tests.Pos;

public class DiscountApplierTests
{
    /// <summary>The host's sale, recording each call the applier makes on it.</summary>
    public class RecordingTransaction : DispatchProxy
    {
        public List<(string Method, object?[] Args)> Calls { get; } = new();

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            // Returns null for every call. The tests read only the recorded calls, never return
            // values.
            Calls.Add((targetMethod!.Name, args ?? Array.Empty<object?>()));
            return null;
        }
    }

    /// <summary>
    /// Minimal cart line. As the second test shows, IsPriceManuallySet decides whether a discount
    /// becomes a lowered manual price instead of a SetDiscount call.
    /// </summary>
    private sealed class Line : ITransactionItem
    {
        public Line(string code, decimal price, double quantity, bool manuallyPriced = false)
        {
            ItemLookupCode = code;
            EffectivePrice = price;
            Quantity = quantity;
            IsPriceManuallySet = manuallyPriced;
        }

        public string ItemLookupCode { get; }
        public string Description => ItemLookupCode;
        public IItem? Item => null;
        public decimal EffectivePrice { get; }
        public double Quantity { get; }
        public bool IsCustomerDiscount { get; set; }
        public bool IsManuallyDiscount => false;
        public bool IsPriceManuallySet { get; }
    }

    private sealed class Reason : IReasonCode
    {
        public string Code => "LOYALTY";
        public string Description => "Loyalty";
    }

    private static (ITransaction Transaction, List<(string Method, object?[] Args)> Calls) NewTransaction()
    {
        // The created instance is both an ITransaction and a RecordingTransaction, so casting
        // through object reaches its Calls list.
        var transaction = DispatchProxy.Create<ITransaction, RecordingTransaction>();
        return (transaction, ((RecordingTransaction)(object)transaction).Calls);
    }

    [Fact]
    public void MatchedAdjustments_AreAppliedAsAbsoluteDiscounts_OnTheirOwnLines()
    {
        var cola = new Line("SKU1", 2.50m, 1);
        var chips = new Line("SKU2", 3.00m, 2);
        var reason = new Reason();
        var (transaction, calls) = NewTransaction();

        // Matches follow the order of the adjustments, not of the cart lines, so chips comes
        // before cola. The GONE code has no cart line.
        var matches = DiscountApplier.MatchAdjustmentsToLines(
            new[] { new LineItemAdjustment("SKU2", 1.50m), new LineItemAdjustment("GONE", 1m), new LineItemAdjustment("SKU1", 0m) },
            new List<(string, object)> { ("SKU1", cola), ("SKU2", chips) });
        DiscountApplier.ApplyToTransaction(transaction, matches, reason);

        // The adjustment for a product not in the cart is dropped; the zero one is not applied.
        Assert.Equal(new object[] { chips, cola }, matches.Select(m => m.Line));
        var call = Assert.Single(calls);
        Assert.Equal(nameof(ITransaction.TransactionItem_SetDiscount), call.Method);
        // The 1.50 goes through unchanged as an absolute amount for the whole two-unit line,
        // together with the given reason code.
        Assert.Equal(new object?[] { chips, DiscountItemMethod.Absolute, 1.50m, reason }, call.Args);
    }

    [Fact]
    public void ManuallyPricedLine_GetsItsUnitPriceLoweredByTheLineAmountPerUnit()
    {
        // Two units at 5.00 with a line discount of 3.00: the unit price becomes 3.50 (line 7.00).
        var line = new Line("SKU1", 5.00m, 2, manuallyPriced: true);
        var (transaction, calls) = NewTransaction();

        // A null reason is accepted here. The 3.00 spread over 2 units takes 1.50 off each, and it
        // is applied through SetPriceManual with no discount call.
        DiscountApplier.ApplyToTransaction(transaction, new List<(object, decimal)> { (line, 3.00m) }, null);

        var call = Assert.Single(calls);
        Assert.Equal(nameof(ITransaction.TransactionItem_SetPriceManual), call.Method);
        Assert.Equal(new object?[] { line, 3.50m }, call.Args);
    }

    [Fact]
    public void SnapshotMapper_KeepsLineOrderAndFields()
    {
        var snapshot = TransactionSnapshotMapper.Map(new List<(string, string, string, decimal, decimal)>
        {
            ("SKU1", "10", "20", 2.50m, 3m),
            ("SKU2", "11", "21", 1.00m, 1m),
        });

        var first = snapshot.LineItems[0];
        Assert.Equal(("SKU1", "10", "20", 2.50m, 3m), (first.ProductId, first.DepartmentId, first.CategoryId, first.UnitPrice, first.Quantity));
        Assert.Equal("SKU2", snapshot.LineItems[1].ProductId);
        // The subtotal is the sum of unit price times quantity: 2.50 × 3 + 1.00 × 1 = 8.50.
        Assert.Equal(8.50m, snapshot.Subtotal);
    }
}
