/*
 * Shows the identified member's name, points balance, points this sale will earn and the rewards
 * they qualify for. RenderNoMember resets every field.
 */
using System.Collections.Generic;
using System.Windows.Controls;

namespace Dormetor.Pos.Panels
{
    public partial class CustomerInfoPanelView : UserControl
    {
        public CustomerInfoPanelView()
        {
            InitializeComponent();
        }

        public void Render(
            string memberName,
            int pointsBalance,
            int pointsToBeEarned,
            IReadOnlyList<string> qualifyingRewardNames)
        {
            MemberNameText.Text = memberName;
            PointsBalanceText.Text = $"{pointsBalance} points";
            // A zero or negative earn count hides the line instead of showing "earn 0 points".
            PointsToBeEarnedText.Text = pointsToBeEarned > 0
                ? $"You'll earn {pointsToBeEarned} points on this sale"
                : string.Empty;
            RewardsListBox.ItemsSource = qualifyingRewardNames;
        }

        public void RenderNoMember()
        {
            MemberNameText.Text = "No member identified";
            PointsBalanceText.Text = string.Empty;
            PointsToBeEarnedText.Text = string.Empty;
            // A null source empties the rewards list.
            RewardsListBox.ItemsSource = null;
        }
    }
}
