/*
 * Drives the POS dialog view models without any UI. It covers the custom redemption entry dialog's
 * scope selection, price prefill, validation and request building, then the points history row
 * formatting, then the purchase history dialog's on-demand line loading. OK presses are observed
 * through CloseRequested: its argument, or its absence, shows whether the dialog closed.
 */
using Dormetor.Domain;
using Dormetor.Pos.Dialogs;
using Xunit;

namespace Dormetor.Tests.Pos;

public class DialogViewModelTests
{
    /// <summary>
    /// Unit price 2.50 and quantity 3, so the entire-quantity line total is 7.50.
    /// </summary>
    private static CartLineOption Cola() => new("SKU1", "Cola", 2.50m, 3m);

    private static CustomRedemptionEntryDialogViewModel Entry(CartLineOption? preselected)
    {
        var vm = new CustomRedemptionEntryDialogViewModel();
        vm.Initialize(new[] { Cola(), new CartLineOption("SKU2", "Chips", 4.00m, 1m) }, preselected!);
        return vm;
    }

    /// <summary>
    /// Returns null when CloseRequested never fires, which means the dialog stayed open. The
    /// handler must be attached before OkCommand runs.
    /// </summary>
    private static bool? PressOk(CustomRedemptionEntryDialogViewModel vm)
    {
        bool? closed = null;
        vm.CloseRequested += result => closed = result;
        vm.OkCommand.Execute(null);
        return closed;
    }

    [Fact]
    public void PickingALine_SelectsItemScope_AndPrefillsUnitThenLinePrice()
    {
        var vm = Entry(Cola());

        Assert.Same(vm.CartLines[0], vm.SelectedItem);
        Assert.True(vm.IsSelectedItemScope);
        Assert.Equal(2.50m.ToString("0.00"), vm.ValueToCoverText);
        Assert.True(vm.IsEntireQuantityOptionVisible);

        // Choosing entire quantity clears item scope and changes the prefill from the 2.50 unit
        // price to 2.50 × 3 = 7.50.
        vm.IsEntireQuantityScope = true;

        Assert.False(vm.IsSelectedItemScope);
        Assert.Equal(7.50m.ToString("0.00"), vm.ValueToCoverText);
    }

    [Theory]
    [InlineData(CustomRedemptionScope.Item, "SKU1", 1)]
    [InlineData(CustomRedemptionScope.EntireQuantity, "SKU1", 3)]
    [InlineData(CustomRedemptionScope.Transaction, null, 0)]
    public void AcceptedEntry_BuildsARequestTheCalculatorApplies(CustomRedemptionScope scope, string? productId, int quantity)
    {
        var vm = Entry(Cola());
        // In the Item case both flags stay false, so the item scope set by the preselected cola
        // stays in force.
        vm.IsEntireQuantityScope = scope == CustomRedemptionScope.EntireQuantity;
        vm.IsTransactionScope = scope == CustomRedemptionScope.Transaction;
        vm.ValueToCoverText = 2m.ToString("0.00");
        vm.PointsToUseText = "200";

        Assert.True(PressOk(vm));
        var request = vm.BuildRequest();

        Assert.Equal((scope, productId, (decimal)quantity, 2m, 200),
            (request.Scope, request.ProductId, request.Quantity, request.ValueToCover, request.PointsToUse));
        // Three SKU1 units at 2.50. In every scope the calculator's discount on this cart equals
        // the 2.00 value to cover.
        var cart = new TransactionSnapshot(new[] { new TransactionLineItem("SKU1", "1", "1", 2.50m, 3m) });
        Assert.Equal(2m, CustomRedemptionCalculator.Calculate(request, cart).DiscountAmount);
    }

    [Theory]
    [InlineData("none", "5", "100", "Choose where the redemption applies.")]
    [InlineData("item", "5", "100", "Select an item first.")]
    [InlineData("transaction", "0", "100", "Enter a valid dollar value greater than zero.")]
    [InlineData("transaction", "5", "1.5", "Enter a valid points amount greater than zero.")]
    public void InvalidEntry_StaysOpenWithItsMessage(string scope, string value, string points, string message)
    {
        // With no line preselected, the item case fails for a missing item and the none case for a
        // missing scope. The 1.5 points entry is refused even though it is above zero.
        var vm = Entry(null);
        vm.IsSelectedItemScope = scope == "item";
        vm.IsTransactionScope = scope == "transaction";
        vm.ValueToCoverText = value;
        vm.PointsToUseText = points;

        Assert.Null(PressOk(vm));
        Assert.Equal(message, vm.ValidationMessage);
    }

    /// <summary>
    /// Earned and clawback rows show a numeric reference as a sale number. A CUSTOM: reference
    /// reads as a custom redemption. Manual adjustments show the raw reference, or an empty string
    /// for null.
    /// </summary>
    [Theory]
    [InlineData(LedgerEntryType.Accrual, "1001", "Earned", "+40", "Sale #1001")]
    [InlineData(LedgerEntryType.Redemption, "CUSTOM:7f", "Redeemed", "-40", "Custom redemption")]
    [InlineData(LedgerEntryType.Clawback, "1001", "Refund clawback", "-40", "Sale #1001")]
    [InlineData(LedgerEntryType.ManualAdjustment, "1001", "Adjustment", "+40", "1001")]
    [InlineData(LedgerEntryType.ManualAdjustment, null, "Adjustment", "+40", "")]
    public void PointsHistoryRow_ShowsKindSignedPointsAndReference(
        LedgerEntryType type, string? reference, string expectedType, string expectedPoints, string expectedReference)
    {
        // Every case stores a positive 40. The row takes the sign from the entry type, so
        // redemption and clawback rows show -40.
        var entry = PointsLedgerEntry.Restore(Guid.NewGuid(), type, 40, DateTimeOffset.Now, null, reference);

        var row = new PointsHistoryRow(entry);

        Assert.Equal((expectedType, expectedPoints, expectedReference), (row.Type, row.Points, row.Reference));
    }

    [Fact]
    public void PurchaseHistory_LoadsASalesLinesOnlyWhenItIsSelected()
    {
        var requested = new List<int>();
        var sale = new PurchaseHistorySaleRow(1001, new DateTime(2025, 1, 2), 9.50m, 10);
        // The loader callback records each sale number it is asked for. This shows that lines are
        // fetched only when a sale is selected.
        var vm = new PurchaseHistoryDialogViewModel("Ann Lee", new[] { sale },
            number =>
            {
                requested.Add(number);
                return new[] { new PurchaseHistoryLineRow("Cola", "SKU1", 2, 1.25m) };
            },
            null, Array.Empty<PointsHistoryRow>());

        Assert.Empty(vm.Lines);
        Assert.Empty(requested);

        vm.SelectedSale = sale;

        Assert.Equal(new[] { 1001 }, requested);
        Assert.Equal("Cola", Assert.Single(vm.Lines).Description);
        // Clearing the selection empties the lines instead of keeping the previous sale's lines.
        vm.SelectedSale = null;
        Assert.Empty(vm.Lines);
    }
}
