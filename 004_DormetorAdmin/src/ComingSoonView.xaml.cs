using System.Windows.Controls;

namespace Dormetor.Admin;

/// <summary>
/// Placeholder page for a manufacturer programme not yet released: its title, a short text and the
/// planned features as a list.
/// </summary>
public partial class ComingSoonView : UserControl
{
    public ComingSoonView(string title, string description, string[] plannedFeatures)
    {
        InitializeComponent();
        TitleText.Text = title;
        DescriptionText.Text = description;
        PlannedFeaturesList.ItemsSource = plannedFeatures;
    }
}
