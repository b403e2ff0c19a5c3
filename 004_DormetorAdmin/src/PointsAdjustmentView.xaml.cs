/*
 * Records a manual points adjustment for one account. BeginAdjust must run first to set the
 * account and reset the form. Save validates the delta and reason, adds the adjustment to a
 * freshly loaded ledger, and passes only the new entry to the repository before raising Saved.
 * Validation and repository errors appear in the footer.
 */
using System.Globalization;
using Dormetor.Data;
using Dormetor.Domain;
using System.Windows;
using System.Windows.Controls;

namespace Dormetor.Admin;

public partial class PointsAdjustmentView : UserControl
{
    private readonly PointsLedgerRepository _repository = new(AppConnection.ConnectionString);
    private string _accountNumber = "";

    public event EventHandler? Saved;
    public event EventHandler? Cancelled;

    public PointsAdjustmentView() => InitializeComponent();

    /// <summary>
    /// Resets both inputs and any error left from the last use. Save stays off for users without
    /// full Members rights.
    /// </summary>
    public void BeginAdjust(string accountNumber, string memberSummary, int currentBalance)
    {
        _accountNumber = accountNumber;
        Footer.ErrorMessage = "";
        Footer.SaveEnabled = AdminSession.HasFull(FeatureKey.Members);
        PointsBox.Text = "";
        ReasonBox.Text = "";
        MemberSummaryText.Text = $"{memberSummary}\nCurrent balance: {currentBalance} points";
    }

    private void Footer_Save(object sender, RoutedEventArgs e)
    {
        // Rights are checked again here even though BeginAdjust already set the button state;
        // without full rights the method stops without saving.
        if (!AdminSession.RequireFull(FeatureKey.Members)) return;
        try
        {
            // Invariant culture with only a leading sign allowed accepts "25", "-10" and "+5", but
            // rejects "1,000", "2.5" and "0".
            if (!int.TryParse(PointsBox.Text.Trim(),
                    NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var delta) || delta == 0)
                throw new FormatException("Points must be a non-zero whole number, e.g. 25 or -10.");

            var reason = ReasonBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(reason))
                throw new ArgumentException("A reason is required.");

            // The ledger is loaded fresh at save time rather than kept from BeginAdjust.
            var ledger = _repository.GetByMemberAccountNumber(_accountNumber);
            ledger.AddManualAdjustment(delta, DateTimeOffset.Now, reason);
            // The new adjustment is read as the last item of Entries, and only that entry is
            // appended for the account.
            var newEntry = ledger.Entries[^1];
            _repository.AppendEntry(_accountNumber, newEntry);
            Saved?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Footer.ErrorMessage = ex.Message;
        }
    }

    private void Footer_Cancel(object sender, RoutedEventArgs e) =>
        Cancelled?.Invoke(this, EventArgs.Empty);
}
