/*
 * Searches customers by a typed query, lists each match with its current points balance, and shows
 * the selected member's points history. Search fills the results grid and may select a row; the
 * selection change runs OpenRow, which resolves the member and records the current account,
 * summary and title, then calls LoadLedger. The current account number is shared state read by the
 * adjust and edit buttons, which raise events carrying it for the host to handle.
 * RefreshCurrentMember re-runs the last query and selects the same account again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dormetor.Data;
using Dormetor.Data.Pos;
using Dormetor.Domain;

namespace Dormetor.Admin;

/// <summary>
/// Name joins first and last name with a space and trims it. A customer with only the last name
/// "Lee" shows "Lee", and one with neither shows "", which OpenRow treats as having no name.
/// </summary>
public sealed class MemberSearchRow
{
    public string AccountNumber { get; }
    public string Name { get; }
    public string PhoneDisplay { get; }
    public int Points { get; }

    public MemberSearchRow(PosCustomerRecord customer, int points)
    {
        AccountNumber = customer.AccountNumber;
        Name = (customer.FirstName + " " + customer.LastName).Trim();
        PhoneDisplay = PhoneNumber.Format(customer.PhoneNumber);
        Points = points;
    }
}

/// <summary>
/// Payload of AdjustPointsRequested. The balance is computed when the button is clicked, not copied
/// from the grid row.
/// </summary>
public sealed class AdjustPointsRequest
{
    public string AccountNumber { get; }
    public string MemberSummary { get; }
    public int CurrentBalance { get; }

    public AdjustPointsRequest(string accountNumber, string memberSummary, int currentBalance)
    {
        AccountNumber = accountNumber;
        MemberSummary = memberSummary;
        CurrentBalance = currentBalance;
    }
}

public partial class MembersView : UserControl
{
    private readonly PosReferenceDataAdapter _customerAdapter = new(AppConnection.ConnectionString);
    private readonly PointsLedgerRepository _ledgerRepository = new(AppConnection.ConnectionString);
    private readonly MemberLookupService _lookupService;

    /// <summary>
    /// Null means no member is open. The adjust and edit handlers return without raising anything
    /// while it is null.
    /// </summary>
    private string? _currentAccountNumber;
    private string _currentSummary = string.Empty;
    private string _currentTitle = string.Empty;
    /// <summary>
    /// Empty until the first non-empty search. RefreshCurrentMember uses it to choose between
    /// searching again and only reloading the ledger.
    /// </summary>
    private string _lastQuery = string.Empty;

    public event EventHandler<AdjustPointsRequest>? AdjustPointsRequested;
    public event EventHandler<string>? EditCustomerRequested;

    public MembersView()
    {
        InitializeComponent();
        // Field initializers run before this body, so _customerAdapter already exists here.
        _lookupService = new MemberLookupService(_customerAdapter,
            new MemberRepository(AppConnection.ConnectionString));
    }

    public void RefreshCurrentMember()
    {
        // Captured first because Search calls ClearCurrentMember, which sets _currentAccountNumber
        // to null.
        var reselect = _currentAccountNumber;
        if (_lastQuery.Length > 0)
            Search(_lastQuery, reselect);
        else if (reselect != null)
            LoadLedger(reselect);
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            Search(SearchBox.Text.Trim(), null);
    }

    private void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        Search(SearchBox.Text.Trim(), null);
    }

    private void AdjustPointsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentAccountNumber == null)
            return;
        // Reloads the ledger and takes its balance as of now, so the request reflects entries
        // added since the search.
        var balance = _ledgerRepository.GetByMemberAccountNumber(_currentAccountNumber)
            .GetBalance(DateTimeOffset.Now);
        AdjustPointsRequested?.Invoke(this,
            new AdjustPointsRequest(_currentAccountNumber, _currentSummary, balance));
    }

    private void EditCustomerButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentAccountNumber != null)
            EditCustomerRequested?.Invoke(this, _currentAccountNumber);
    }

    private void Search(string input, string? reselectAccount)
    {
        StatusText.Text = string.Empty;
        if (string.IsNullOrEmpty(input))
            return;

        try
        {
            _lastQuery = input;
            var now = DateTimeOffset.Now;
            // Fetches at most 25 customers, with one ledger load per customer. All balances share
            // the same `now`, so every row is computed as of one moment.
            var rows = _customerAdapter.SearchCustomers(input, 25)
                .Select(c => new MemberSearchRow(c,
                    _ledgerRepository.GetByMemberAccountNumber(c.AccountNumber).GetBalance(now)))
                .ToList();
            // Drops the previous member so the detail panel never shows an account that may be
            // missing from the new results.
            ClearCurrentMember();
            ResultsGrid.ItemsSource = rows;

            if (rows.Count == 0)
                StatusText.Text = $"No customer found for '{input}'.";
            else
            {
                // With a reselect account, only the row with that account is chosen, or none if
                // the query no longer matches it. Otherwise a row is chosen only when there is
                // exactly one; three results with no reselect select nothing.
                MemberSearchRow? row = reselectAccount != null
                    ? rows.FirstOrDefault(r => r.AccountNumber == reselectAccount)
                    : rows.Count == 1 ? rows[0] : null;
                // Setting SelectedItem raises SelectionChanged, which opens the row through
                // OpenRow.
                if (row != null)
                    ResultsGrid.SelectedItem = row;
            }
        }
        catch (Exception ex)
        {
            // _lastQuery has already been updated at this point, so a later refresh retries the
            // failed query.
            StatusText.Text = ex.Message;
        }
    }

    private void ResultsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ResultsGrid.SelectedItem is MemberSearchRow row)
            OpenRow(row);
    }

    private void OpenRow(MemberSearchRow row)
    {
        try
        {
            StatusText.Text = string.Empty;
            var found = _lookupService.FindByPhoneOrAccountNumber(row.AccountNumber, true);
            if (found == null)
            {
                ClearCurrentMember();
                StatusText.Text = $"Customer {row.AccountNumber} could not be opened.";
                return;
            }

            _currentAccountNumber = found.Member.AccountNumber;
            // For name "Ann Lee" and account "1001" this gives "Ann Lee (1001)". An empty name
            // gives "Account 1001".
            _currentSummary = row.Name.Length == 0
                ? $"Account {found.Member.AccountNumber}"
                : $"{row.Name} ({found.Member.AccountNumber})";
            _currentTitle = row.Name.Length == 0 ? $"Account {found.Member.AccountNumber}" : row.Name;

            LoadLedger(_currentAccountNumber);

            // The buttons are enabled only for users with full Members rights.
            var canWrite = AdminSession.HasFull(FeatureKey.Members);
            AdjustPointsButton.IsEnabled = canWrite;
            EditCustomerButton.IsEnabled = canWrite;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private void ClearCurrentMember()
    {
        _currentAccountNumber = null;
        MemberSummaryText.Text = string.Empty;
        LedgerGrid.ItemsSource = null;
        AdjustPointsButton.IsEnabled = false;
        EditCustomerButton.IsEnabled = false;
    }

    private void LoadLedger(string accountNumber)
    {
        var ledger = _ledgerRepository.GetByMemberAccountNumber(accountNumber);
        var balance = ledger.GetBalance(DateTimeOffset.Now);
        // Uses the title set by OpenRow. On the refresh path without a query, the title from the
        // last opened member is reused.
        MemberSummaryText.Text = $"{_currentTitle}: points history. Current balance: {balance} points";
        // Entries are listed newest first by OccurredAt.
        LedgerGrid.ItemsSource = ledger.Entries
            .OrderByDescending(en => en.OccurredAt)
            .ToList();
    }
}
