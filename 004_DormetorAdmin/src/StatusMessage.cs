using System.Windows.Controls;

namespace Dormetor.Admin;

/// <summary>
/// Shared "colored status line" helper: sets a TextBlock's text and paints it with the success or
/// danger brush, so every screen agrees on what OK vs. error looks like.
/// </summary>
internal static class StatusMessage
{
    public static void Show(TextBlock target, string text, bool ok)
    {
        // FindResource throws if neither brush key resolves up the element tree, so both keys must
        // exist in app resources.
        target.Foreground = (System.Windows.Media.Brush)target.FindResource(ok ? "SuccessBrush" : "DangerBrush");
        target.Text = text;
    }
}
