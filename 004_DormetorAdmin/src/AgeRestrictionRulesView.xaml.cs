/*
 * List of age restriction rules that hands loading, creating, editing and enable/disable toggling
 * to a shared list helper. The helper is wired to the repository's load and save, to this view's
 * buttons, and to a toggle that disables enabled rules and enables disabled ones. Edit requests go
 * to the host through EditRequested.
 */
using System.Windows;
using System.Windows.Controls;
using Dormetor.Data;
using Dormetor.Domain;

namespace Dormetor.Admin
{
    public partial class AgeRestrictionRulesView : UserControl
    {
        private readonly AgeRestrictionRuleRepository _repository = new(AppConnection.ConnectionString);
        private readonly RulesListHelper<AgeRestrictionRule> _list;

        public AgeRestrictionRulesView()
        {
            InitializeComponent();
            _list = new RulesListHelper<AgeRestrictionRule>(
                RulesGrid, NewButton, ToggleEnabledButton, FeatureKey.AgeRestrictionRules, "rule",
                () => _repository.GetAll(), _repository.Save,
                r => r.IsEnabled ? r.Disable() : r.Enable(),
                r => EditRequested?.Invoke(this, r!));
        }

        public event EventHandler<AgeRestrictionRule>? EditRequested;

        public void Refresh() => _list.Refresh();

        private void NewButton_Click(object sender, RoutedEventArgs e) => _list.New();
        private void EditButton_Click(object sender, RoutedEventArgs e) => _list.Edit();
        private void ToggleEnabledButton_Click(object sender, RoutedEventArgs e) => _list.Toggle();
    }
}
