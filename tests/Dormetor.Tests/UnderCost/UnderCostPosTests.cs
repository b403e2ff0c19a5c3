/*
 * Tests the under-cost plugin's license activation dialog and reason-code picker. Both are reached
 * through the UnderCostPlugin extern alias, so their types are loaded from the plugin assembly.
 */
extern alias UnderCostPlugin;

using Dormetor.Licensing.Client;
using RetailHero.POS.Core.Shared.Contracts.Models;
using UnderCostPlugin::Dormetor.UnderCost.Pos.Dialogs;
using Xunit;
using LicenseActivationDialogViewModel = UnderCostPlugin::Dormetor.Pos.Dialogs.LicenseActivationDialogViewModel;

namespace Dormetor.Tests.UnderCostPos;

public class UnderCostPosTests
{
    /// <summary>
    /// Positional record whose Code and Description properties satisfy IReasonCode.
    /// </summary>
    private sealed record ReasonCode(string Code, string Description) : IReasonCode;

    [Theory]
    [InlineData(LicenseStatus.Active, true)]
    [InlineData(LicenseStatus.InvalidKey, null)]
    public void ActivationDialog_ClosesOnlyWhenTheLicenceIsActive(LicenseStatus answer, bool? expectedClose)
    {
        var vm = new LicenseActivationDialogViewModel { LicenseKey = "KEY-1" };
        string? sentKey = null;
        // The stub records the key it is sent and returns an already-completed task, so the
        // outcome can be checked right after Execute.
        vm.ActivateAsync = key => { sentKey = key; return Task.FromResult(answer); };
        bool? closed = null;
        vm.CloseRequested += result => closed = result;

        vm.OkCommand.Execute(null);

        Assert.Equal("KEY-1", sentKey);
        Assert.Equal(expectedClose, closed);
        // A failed activation keeps the dialog open and names the returned status in
        // StatusMessage. A successful one closes with true.
        Assert.Equal(expectedClose is null, vm.StatusMessage?.Contains(answer.ToString()) == true);
    }

    [Fact]
    public void ReasonPicker_ReportsThePick_AndCancelClearsIt()
    {
        var vm = new ReasonCodePickerDialogViewModel();
        vm.Initialize(new IReasonCode[] { new ReasonCode("UC1", "Clearance"), new ReasonCode("UC2", "Damaged") });
        var results = new List<bool>();
        vm.CloseRequested += results.Add;

        // OK keeps the pick and reports true. Cancel then clears it and reports false, and the
        // results list records both in that order.
        vm.SelectedReasonCode = vm.ReasonCodes[1];
        vm.OkCommand.Execute(null);
        Assert.Equal("UC2", vm.SelectedReasonCode.Code);

        vm.CancelCommand.Execute(null);
        Assert.Null(vm.SelectedReasonCode);
        Assert.Equal(new[] { true, false }, results);
    }
}
