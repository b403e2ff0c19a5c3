/*
 * Lists rewards in a grid by handing all list behaviour to a RulesListHelper. The repository
 * supplies the grid rows and saves changes. The grid's buttons forward straight to the helper.
 * When the user picks New or Edit, the helper calls back here and the choice is raised as
 * EditRequested so the owner can open the edit form.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Dormetor.Data;
using Dormetor.Domain;

namespace Dormetor.Admin
{
    public partial class RewardsView : UserControl
    {
        private readonly RewardRepository _repository;
        private readonly RulesListHelper<Reward> _list;

        public RewardsView()
        {
            InitializeComponent();
            _repository = new RewardRepository(AppConnection.ConnectionString);
            _list = new RulesListHelper<Reward>(
                RewardsGrid, NewButton, ToggleEnabledButton, FeatureKey.Rewards, "reward",
                () => _repository.GetAll(), _repository.Save,
                r => r.IsEnabled ? r.Disable() : r.Enable(),
                RaiseEditRequested);
        }

        public event EventHandler<Reward>? EditRequested;

        public void Refresh() => _list.Refresh();

        private void NewButton_Click(object sender, RoutedEventArgs e) => _list.New();
        private void EditButton_Click(object sender, RoutedEventArgs e) => _list.Edit();
        private void ToggleEnabledButton_Click(object sender, RoutedEventArgs e) => _list.Toggle();

        /// <summary>
        /// New passes null through here, so EditRequested handlers get a null reward for "create
        /// new" despite the non-nullable event type.
        /// </summary>
        private void RaiseEditRequested(Reward? reward) => EditRequested?.Invoke(this, reward!);
    }
}
