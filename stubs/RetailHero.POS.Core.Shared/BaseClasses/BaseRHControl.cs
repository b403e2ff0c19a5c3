// Stand-in for the POS host's SDK (RetailHero.POS.Core.Shared.BaseClasses.BaseRHControl): the
// root of the plug-ins' dialog controls (their XAML names this assembly). Not the host's code.
using System.Windows.Controls;

namespace RetailHero.POS.Core.Shared.BaseClasses;

public class BaseRHControl : UserControl
{
    /// <summary>Creates the view model through OnCreateViewModel and makes it the DataContext.</summary>
    public void Init(object? parameter)
    {
        DataContext = OnCreateViewModel();
    }

    protected virtual RHDialogViewModelBase? OnCreateViewModel()
    {
        return null;
    }
}
