/*
 * Checks the age-gate dialog's view model only through its CloseRequested event. Manual
 * attestation closes with true and sets SelectedMethod to ManualAttestation. The inherited
 * OkCommand also closes with true but leaves the method as DateOfBirth. CancelCommand closes with
 * false. Open subscribes a list before any action, so each close and its result is recorded in
 * order and exactly one close per action can be asserted.
 */
extern alias AgeVerificationPlugin;

using AgeVerificationPlugin::Dormetor.AgeVerification.Pos.Dialogs;
using Xunit;

namespace Dormetor.Tests.AgeVerificationPos;

public class AgeGateDialogViewModelTests
{
    private static (AgeGateDialogViewModel Vm, List<bool> Closes) Open()
    {
        var vm = new AgeGateDialogViewModel();
        var closes = new List<bool>();
        vm.CloseRequested += closes.Add;
        return (vm, closes);
    }

    [Fact]
    public void ManualAttestation_ClosesAcceptedAsAttestation()
    {
        var (vm, closes) = Open();

        vm.CompleteWithManualAttestation();

        Assert.Equal(AgeGateVerificationMethod.ManualAttestation, vm.SelectedMethod);
        Assert.Equal(new[] { true }, closes);
    }

    [Fact]
    public void OkCommandClose_IsNeverTakenForAnAttestation()
    {
        // The controller then re-checks the typed DOB, which is empty, and drops the line.
        var (vm, closes) = Open();

        vm.OkCommand.Execute(null);

        // Closing through OK keeps the DateOfBirth method, so an OK close is never read as an
        // attestation.
        Assert.Equal(AgeGateVerificationMethod.DateOfBirth, vm.SelectedMethod);
        Assert.Equal(new[] { true }, closes);
    }

    [Fact]
    public void CancelCommand_ClosesRefused()
    {
        var (vm, closes) = Open();

        vm.CancelCommand.Execute(null);

        Assert.Equal(new[] { false }, closes);
    }
}
