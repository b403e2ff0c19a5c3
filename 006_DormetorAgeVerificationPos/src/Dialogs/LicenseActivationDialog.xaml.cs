using System;
using System.Threading.Tasks;
using RetailHero.POS.Core.Shared.BaseClasses;
using Dormetor.Licensing.Client;
using Dormetor.Pos.Dialogs;

namespace Dormetor.AgeVerification.Pos.Dialogs;

public partial class LicenseActivationDialog : BaseRHControl
{
    private LicenseActivationDialogViewModel? _viewModel;

    public LicenseActivationDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The entered licence key. Returns null if no view model has been created.
    /// </summary>
    public string? LicenseKey => _viewModel?.LicenseKey;

    /// <summary>
    /// Injects the activation function before the dialog is opened, so the dialog's viewmodel
    /// can drive the licence server directly.
    /// </summary>
    public void SetActivationHandler(Func<string, Task<LicenseStatus>> activateAsync)
    {
        // Setting the handler before the view model exists does nothing, so it must be called
        // after the view model is created.
        if (_viewModel == null)
        {
            return;
        }

        _viewModel.ActivateAsync = activateAsync;
    }

    protected override RHDialogViewModelBase? OnCreateViewModel()
    {
        _viewModel = new LicenseActivationDialogViewModel();
        return _viewModel;
    }
}
