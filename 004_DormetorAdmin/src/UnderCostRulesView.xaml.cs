/*
 * Shows the under-cost rules in a grid and connects its New, Edit and toggle buttons to a shared
 * RulesListHelper. The helper loads rules from the repository and saves each rule after flipping
 * its enabled state. The editor itself is left to whichever host subscribes to EditRequested.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Dormetor.Data;
using Dormetor.Domain;

namespace Dormetor.Admin
{
    public partial class UnderCostRulesView : UserControl
    {
        private readonly UnderCostRuleRepository _repository = new(AppConnection.ConnectionString);
        private readonly RulesListHelper<UnderCostRule> _list;

        public UnderCostRulesView()
        {
            InitializeComponent();

           // The helper loads rows through GetAll and saves toggles through Save. Edits go out through
           // EditRequested, so the host decides where to show the editor.
           _list = new RulesListHelper<UnderCostRule>(
                RulesGrid,
                NewButton,
                ToggleEnabledButton,
                FeatureKey.UnderCostRules,
                "rule",
                () => _repository.GetAll(),
                _repository.Save,
                r => r.IsEnabled ? r.Disable() : r.Enable(),
                r => EditRequested?.Invoke(this, r!)
            );
        }

        public event EventHandler<UnderCostRule>? EditRequested;

        /// <summary>
        /// Public so the host can reload the grid after the editor raises Saved.
        /// </summary>
        public void Refresh() => _list.Refresh();

        private void NewButton_Click(object sender, RoutedEventArgs e) => _list.New();

        private void EditButton_Click(object sender, RoutedEventArgs e) => _list.Edit();

        private void ToggleEnabledButton_Click(object sender, RoutedEventArgs e) => _list.Toggle();
    }
}
