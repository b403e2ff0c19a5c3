/*
 * Shows earn rules in a grid and hands listing, creating, editing and enable/disable toggling to a
 * shared RulesListHelper, which loads through EarnRuleRepository.GetAll and saves through Save.
 * The view itself adds only the confirmation wording and the EditRequested event that lets its
 * host open an editor.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Dormetor.Data;
using Dormetor.Domain;

namespace Dormetor.Admin
{
    public partial class EarnRulesView : UserControl
    {
        private readonly EarnRuleRepository _repository;
        private readonly RulesListHelper<EarnRule> _list;

        public EarnRulesView()
        {
            InitializeComponent();
            _repository = new EarnRuleRepository(AppConnection.ConnectionString);
            // _repository must already be assigned here because _repository.Save is bound as a
            // method group at this point. Base-rate rules get an extra paragraph in the prompt:
            // toggling an enabled base rate named Standard asks "Disable \"Standard\"?" followed
            // by the stop-all-earning warning.
            _list = new RulesListHelper<EarnRule>(
                RulesGrid, NewButton, ToggleEnabledButton, FeatureKey.EarnRules, "rule",
                () => _repository.GetAll(), _repository.Save,
                r => r.IsEnabled ? r.Disable() : r.Enable(),
                r => EditRequested?.Invoke(this, r!),
                r => $"{(r.IsEnabled ? "Disable" : "Enable")} \"{r.Name}\"?"
                     + (r.RuleType != EarnRuleType.BaseRate
                         ? ""
                         : r.IsEnabled
                             ? "\n\nThis is the store's base earning rate. Disabling it stops ALL points earning until another base rate is enabled."
                             : "\n\nEnabling this base rate will automatically disable whichever base rate is currently active."));
        }

        public event EventHandler<EarnRule>? EditRequested;

        public void Refresh() => _list.Refresh();

        private void NewButton_Click(object sender, RoutedEventArgs e) => _list.New();

        private void EditButton_Click(object sender, RoutedEventArgs e) => _list.Edit();

        private void ToggleEnabledButton_Click(object sender, RoutedEventArgs e) => _list.Toggle();
    }
}
