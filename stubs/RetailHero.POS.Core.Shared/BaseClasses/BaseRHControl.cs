// Stand-in for the POS host's SDK (RetailHero.POS.Core.Shared.BaseClasses.BaseRHControl): the
// root of the plug-ins' dialog controls (their XAML names this assembly). Not the host's code.
using System.Windows.Controls;

namespace RetailHero.POS.Core.Shared.BaseClasses;

public class BaseRHControl : UserControl
{
    /// <summary>The view model that Init created; RHDialog closes when it asks to.</summary>
    internal RHDialogViewModelBase? ViewModel { get; private set; }

    /// <summary>Creates the view model through OnCreateViewModel and makes it the DataContext.</summary>
    public void Init(object? parameter)
    {
        ViewModel = OnCreateViewModel();
        DataContext = ViewModel;
    }

    protected virtual RHDialogViewModelBase? OnCreateViewModel()
    {
        return null;
    }
}
