// Stand-in for the POS host's SDK (RetailHero.POS.Core.BaseDialogs.RHDialog): shows a plug-in
// control modally. Not the host's code.
using System.Windows;
using RetailHero.POS.Core.Shared.BaseClasses;

namespace RetailHero.POS.Core.BaseDialogs;

public class RHDialog
{
    public bool? DialogResult { get; private set; }

    /// <summary>
    /// Shows the control in a new modal window; the window closes when the control's view model
    /// calls Close, or when the user closes it. A new window each time, so one control can be
    /// shown again.
    /// </summary>
    public bool? ShowDialog(BaseRHControl content)
    {
        var window = new Window
        {
            Content = content,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };

        // Over the host's window when there is one.
        var owner = Application.Current?.MainWindow;
        if (owner != null && owner.IsVisible)
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        void onCloseRequested(bool result)
        {
            if (window.IsVisible)
            {
                window.DialogResult = result;
            }
        }

        // The view model that Init made the DataContext; the window closes when it asks to.
        var viewModel = content.DataContext as RHDialogViewModelBase;
        if (viewModel != null)
        {
            viewModel.CloseRequested += onCloseRequested;
        }

        try
        {
            DialogResult = window.ShowDialog();
        }
        finally
        {
            if (viewModel != null)
            {
                viewModel.CloseRequested -= onCloseRequested;
            }

            // Frees the control, so it can be shown in another window.
            window.Content = null;
        }

        return DialogResult;
    }
}
