using System.Windows;

namespace Dormetor.Admin;

/// <summary>
/// Carries an icon glyph (as one text character) on a nav button.
/// </summary>
public static class NavIcon
{
    /// <summary>
    /// Attached so a nav button can carry a glyph. The default is an empty string, so reads never
    /// return null.
    /// </summary>
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.RegisterAttached(
            "Glyph", typeof(string), typeof(NavIcon), new PropertyMetadata(string.Empty));

    public static string GetGlyph(DependencyObject d) => (string)d.GetValue(GlyphProperty);
    public static void SetGlyph(DependencyObject d, string value) => d.SetValue(GlyphProperty, value);
}

/// <summary>
/// Marks whether a nav button's collapsible sub-group is expanded.
/// </summary>
public static class NavGroup
{
    /// <summary>
    /// Attached flag whose default false means a group starts collapsed until it is set.
    /// </summary>
    public static readonly DependencyProperty IsExpandedProperty =
        DependencyProperty.RegisterAttached(
            "IsExpanded", typeof(bool), typeof(NavGroup), new PropertyMetadata(false));

    public static bool GetIsExpanded(DependencyObject d) => (bool)d.GetValue(IsExpandedProperty);
    public static void SetIsExpanded(DependencyObject d, bool value) => d.SetValue(IsExpandedProperty, value);
}
