// Stand-in for the POS host's SDK (RetailHero.POS.Core.BaseDialogs.RHMessageBox): the host's
// message box, here WPF's. Not the host's code.
using System.Windows;

namespace RetailHero.POS.Core.BaseDialogs;

public static class RHMessageBox
{
    public static MessageBoxResult Show(string text)
    {
        return MessageBox.Show(text);
    }

    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button)
    {
        return MessageBox.Show(text, caption, button);
    }
}
