using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RetailHero.POS.Core.Shared.BaseClasses;
using Dormetor.Domain;

namespace Dormetor.Pos.Dialogs
{
    /// <summary>
    /// One cart line offered for redemption; the extended price is always derived, never stored.
    /// </summary>
    public sealed class CartLineOption
    {
        public string ProductId { get; }
        public string Description { get; }
        public decimal UnitPrice { get; }
        public decimal Quantity { get; }
        public decimal ExtendedPrice => UnitPrice * Quantity;

        /// <summary>
        /// Quantity shows only above one, with up to two decimals: 2.5 of a 4.00 item reads "x2.5 -
        /// $10.00".
        /// </summary>
        public string DisplayText => Quantity > 1m
            ? $"{Description} x{Quantity:0.##} - {ExtendedPrice:C}"
            : $"{Description} - {ExtendedPrice:C}";

        public CartLineOption(string productId, string description, decimal unitPrice, decimal quantity)
        {
            ProductId = productId;
            Description = description;
            UnitPrice = unitPrice;
            Quantity = quantity;
        }
    }

    /// <summary>
    /// Reusable member-find logic. The cashier types a name, phone or account
    /// number; the same dialog reads a scanned ID. The caller owns the search and
    /// only gets back a result: an account number it found, a parsed ID for
    /// "new customer", a sign-up request, or an account to edit. Scanning an ID
    /// finds that customer by document number when a lookup is supplied;
    /// otherwise the parsed ID is handed back for sign-up.
    /// </summary>
    public partial class CustomerLookupDialog : BaseRHControl
    {
        private readonly Func<string, IReadOnlyList<CustomerSearchRow>> _search;
        private readonly string _initialQuery;
        private readonly Func<ScannedIdData, string> _findByDocument;
        private CustomerLookupDialogViewModel _viewModel;

        public CustomerLookupDialog(
            Func<string, IReadOnlyList<CustomerSearchRow>> search,
            string? initialQuery = null,
            Func<ScannedIdData, string?>? findByDocument = null)
        {
            _search = search;
            _initialQuery = initialQuery;
            _findByDocument = findByDocument;
            InitializeComponent();

            // The idle timer ends a scan; stopping it on unload keeps a late tick from touching a
            // closed dialog.
            _scanIdleTimer.Tick += ScanIdleTimer_Tick;
            // Focus goes to the box so typing and scanner keystrokes land here at once.
            Loaded += (_, _) => InputTextBox.Focus();
            Unloaded += (_, _) => _scanIdleTimer.Stop();
        }

        /// <summary>The scanned ID, when the operator scanned one instead of finding someone; null otherwise.</summary>
        public ScannedIdData? ScannedId => _viewModel?.ScannedId;

        public string? LookupInput => _viewModel?.LookupInput;
        public string? SelectedAccountNumber => _viewModel?.SelectedAccountNumber;
        public bool WantsSignUp => _viewModel?.WantsSignUp ?? false;
        public bool WantsEdit => _viewModel?.WantsEdit ?? false;

        private void NewCustomerButton_Click(object sender, RoutedEventArgs e) => _viewModel?.RequestSignUp();
        private void EditButton_Click(object sender, RoutedEventArgs e) => _viewModel?.RequestEdit();
        private void SearchButton_Click(object sender, RoutedEventArgs e) => _viewModel?.Search();

        private void InputTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Handled so Enter searches here and does not also reach the default OK button.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                _viewModel?.Search();
            }
        }

        private void ResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking padding below the rows must not claim the highlighted row.
            if (e.OriginalSource is DependencyObject d && ItemsControl.ContainerFromElement(ResultsList, d) is not null)
            {
                _viewModel?.SelectCurrent();
            }
        }

        // ---- Scan capture ----
        //
        // ID scanners are configured as keyboards, so an ID arrives as keystrokes.
        // They are caught here, at the dialog root, before they reach the text box.
        //
        // Capture starts on the AAMVA prefix "@". A human could type "@" by hand,
        // which is why a buffer that does not look like an ID is put back into the
        // box instead of being treated as a scan.

        private bool _capturing;
        private readonly StringBuilder _scanBuffer = new();

        // ---- Idle detection ----

        // A scan ends when the device pauses.
        private readonly System.Windows.Threading.DispatcherTimer _scanIdleTimer =
            new() { Interval = TimeSpan.FromMilliseconds(150) };

        private void Root_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Control characters from a scanner arrive in ControlText with Text empty, so both are
            // read.
            var text = (string.IsNullOrEmpty(e.Text) ? e.ControlText : e.Text) ?? string.Empty;
            // Outside a capture, only text starting with "@" begins one; everything else reaches
            // the box untouched.
            if (!_capturing && !text.StartsWith("@", StringComparison.Ordinal))
            {
                return;
            }

            _capturing = true;
            e.Handled = true;
            // Carriage returns are stored as newlines so the parser and the Enter check see one
            // line break.
            CaptureScanText(text.Replace('\r', '\n'));
        }

        private void Root_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter and space deliver no text input, so they are taken here
            // while a scan is being captured.
            if (!_capturing) { return; }

            // Checked after the capture test, so ordinary Enter still reaches the text box
            // handler.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                CaptureScanText("\n");
                return;
            }

            if (e.Key == Key.Space)
            {
                e.Handled = true;
                CaptureScanText(" ");
            }
        }

        /// <summary>
        /// Each keystroke restarts the 150 ms timer, so the scan ends only after a 150 ms pause.
        /// </summary>
        private void CaptureScanText(string text)
        {
            _scanIdleTimer.Stop();
            _scanIdleTimer.Start();
            _scanBuffer.Append(text);
        }

        private void ScanIdleTimer_Tick(object sender, EventArgs e)
        {
            // Buffer and capture flag are reset before handling, so a new "@" starts a fresh
            // capture.
            _scanIdleTimer.Stop();

            var text = _scanBuffer.ToString();
            _scanBuffer.Clear();
            _capturing = false;

            if (AamvaIdScanParser.LooksLikeIdScan(text))
            {
                _viewModel?.HandleScan(text);
                return;
            }

            // Not an ID - an ordinary hand-typed "@...". Put the readable part of
            // it back, and search for it when Enter was pressed, rather than
            // throwing it away.
            var readable = text.Replace("\n", string.Empty);
            if (readable.Length > 0)
            {
                // The text replaces the current selection and the caret goes after it, as if
                // typed.
                var start = InputTextBox.SelectionStart;
                InputTextBox.Text = (InputTextBox.Text ?? string.Empty)
                    .Remove(start, InputTextBox.SelectionLength)
                    .Insert(start, readable);
                InputTextBox.SelectionStart = start + readable.Length;
            }
            // A newline in the buffer means Enter was pressed during the hand-typed "@".
            if (text.IndexOf('\n') >= 0) { _viewModel?.Search(); }
        }

        /// <summary>
        /// The view model is built here, so the result properties read null or false before this
        /// runs.
        /// </summary>
        protected override RHDialogViewModelBase OnCreateViewModel()
        {
            _viewModel = new CustomerLookupDialogViewModel(_search, _initialQuery, _findByDocument);
            return _viewModel;
        }
    }

    public sealed class CustomerSearchRow
    {
        public string AccountNumber { get; }
        public string PhoneNumber { get; }
        public string Name { get; }
        public string Detail { get; }

        /// <summary>
        /// A blank name falls back to the account number, and a missing phone drops from the detail
        /// line.
        /// </summary>
        public CustomerSearchRow(string accountNumber, string firstName, string lastName, string phoneNumber, int points)
        {
            AccountNumber = accountNumber;
            PhoneNumber = phoneNumber;
            var name = $"{firstName} {lastName}".Trim();
            Name = name.Length == 0 ? "(no name) " + accountNumber : name;
            var phone = Dormetor.Domain.PhoneNumber.Format(phoneNumber);
            Detail = phone.Length == 0 ? $"{points} pts" : $"{phone} \u00b7 {points} pts";
        }
    }

    public sealed class CustomerLookupDialogViewModel : RHDialogViewModelBase
    {
        private readonly Func<string, IReadOnlyList<CustomerSearchRow>> _search;
        private readonly Func<ScannedIdData, string?>? _findByDocument;
        private string? _lookupInput;
        private string _statusText = string.Empty;
        private CustomerSearchRow? _selectedRow;

        /// <summary>
        /// One-character input never starts type-ahead, which would list too many matches.
        /// </summary>
        private const int TypeAheadMinLength = 2;
        private readonly System.Windows.Threading.DispatcherTimer _typeAheadTimer =
            new() { Interval = TimeSpan.FromMilliseconds(300) };

        public ObservableCollection<CustomerSearchRow> Rows { get; } = new();

        public CustomerLookupDialogViewModel(
            Func<string, IReadOnlyList<CustomerSearchRow>> search,
            string? initialQuery,
            Func<ScannedIdData, string?>? findByDocument = null)
        {
            _search = search;
            _findByDocument = findByDocument;
            _lookupInput = initialQuery;

            // Fires after typing pauses: lists the matches, but never selects
            // someone just because the field holds one match.
            _typeAheadTimer.Tick += (_, _) => RunSearch(userTriggered: false);

            // An initial query lists matches at once but never auto-selects.
            if (!string.IsNullOrWhiteSpace(initialQuery))
            {
                RunSearch(userTriggered: false);
            }
        }

        /// <summary>Name, phone or account number.</summary>
        public string? LookupInput
        {
            get => _lookupInput;
            set
            {
                if (_lookupInput != value)
                {
                    _lookupInput = value;
                    NotifyPropertyChanged(nameof(LookupInput));

                    // Each edit restarts the 300 ms timer, so a search runs only after typing
                    // pauses.
                    _typeAheadTimer.Stop();
                    if ((value ?? string.Empty).Trim().Length >= TypeAheadMinLength)
                    {
                        _typeAheadTimer.Start();
                    }
                }
            }
        }

        public string StatusText
        {
            get => _statusText;
            private set
            {
                if (_statusText != value)
                {
                    _statusText = value;
                    NotifyPropertyChanged(nameof(StatusText));
                }
            }
        }

        public CustomerSearchRow? SelectedRow
        {
            get => _selectedRow;
            set
            {
                if (!ReferenceEquals(_selectedRow, value))
                {
                    _selectedRow = value;
                    NotifyPropertyChanged(nameof(SelectedRow));
                    NotifyPropertyChanged(nameof(CanEdit));
                }
            }
        }

        public bool CanEdit => _selectedRow is not null;

        public string? SelectedAccountNumber { get; private set; }
        public bool WantsSignUp { get; private set; }
        public bool WantsEdit { get; private set; }
        public ScannedIdData? ScannedId { get; private set; }

        /// <summary>
        /// The barcode on a government ID, delivered straight to the lookup. Finds
        /// the member holding its document number, or hands the parsed ID back so
        /// the caller can open sign-up.
        /// </summary>
        public void HandleScan(string rawScan)
        {
            // A failed parse shows the parser's reason when it gives one and keeps the dialog
            // open.
            if (!AamvaIdScanParser.TryParse(rawScan, out var parsed, out var problem) || parsed is null)
            {
                StatusText = problem ?? "Could not read that ID. Scan again.";
                return;
            }

            // Sign-up needs both names, so an ID without them is refused here.
            if (string.IsNullOrWhiteSpace(parsed.FirstName) || string.IsNullOrWhiteSpace(parsed.LastName))
            {
                StatusText = "Could not read a name from that ID. Scan again, or use New customer.";
                return;
            }

            // The ID has a document number - find whoever holds it before assuming
            // they are new, so a second scan finds the existing member instead of
            // being handed to sign-up as if the customer were new.
            if (_findByDocument is not null && !string.IsNullOrWhiteSpace(parsed.DocumentNumber))
            {
                string? match;
                // A lookup failure keeps the dialog open; it is not taken to mean the customer is
                // new.
                try { match = _findByDocument(parsed); }
                catch (Exception) { StatusText = "Could not look up that ID. Try again."; return; }

                if (!string.IsNullOrWhiteSpace(match))
                {
                    SelectedAccountNumber = match;
                    Close(true);
                    return;
                }
            }

            // No lookup, no document number or no match: the parsed ID goes back for sign-up.
            ScannedId = parsed;
            Close(true);
        }

        /// <summary>Cashier tapped "New customer" - the caller opens sign-up.</summary>
        public void RequestSignUp()
        {
            WantsSignUp = true;
            Close(true);
        }

        /// <summary>Cashier tapped Edit on a highlighted result row.</summary>
        public void RequestEdit()
        {
            // Edit needs a highlighted row; without one the click does nothing.
            if (_selectedRow is null)
            {
                return;
            }

            WantsEdit = true;
            SelectedAccountNumber = _selectedRow.AccountNumber;
            Close(true);
        }

        /// <summary>
        /// Searches for whatever the text box contains, as asked for by the cashier.
        /// </summary>
        public void Search() => RunSearch(userTriggered: true);

        /// <summary>
        /// Selects the highlighted row or looks up the text box. OK and
        /// double-click both go through here.
        /// </summary>
        public void SelectCurrent()
        {
            // A highlighted row wins over the text box.
            if (_selectedRow is not null)
            {
                SelectedAccountNumber = _selectedRow.AccountNumber;
                Close(true);
                return;
            }

            // Nothing highlighted - search by the text box instead.
            if (string.IsNullOrWhiteSpace(LookupInput))
            {
                StatusText = "Type a name, phone or account number.";
                return;
            }

            RunSearch(userTriggered: true);
        }

        // Returns true when it selected a result and closed the dialog.
        private bool RunSearch(bool userTriggered)
        {
            // Stopped first so a pending type-ahead does not run the same search again.
            _typeAheadTimer.Stop();

            var input = (LookupInput ?? string.Empty).Trim();

            // Old rows and selection go before searching, so a failed or empty search shows no
            // stale match.
            Rows.Clear();
            SelectedRow = null;

            if (input.Length == 0)
            {
                StatusText = string.Empty;
                return false;
            }

            IReadOnlyList<CustomerSearchRow> results;
            try
            {
                // Search exceptions become a status message and leave the dialog open.
                results = _search(input);
            }
            catch (Exception)
            {
                StatusText = "Search failed. Try again.";
                return false;
            }

            foreach (var row in results)
            {
                Rows.Add(row);
            }

            // Digits only, so "(555) 123-4567" compares against a stored phone "5551234567".
            var digits = new string(input.Where(char.IsDigit).ToArray());

            // An account number, or the exact phone, that came back alone is the
            // person. Only typed-and-searched, never while merely typing.
            if (userTriggered && results.Count == 1
                && (results[0].AccountNumber == input || (digits.Length > 0 && results[0].PhoneNumber == digits)))
            {
                SelectedAccountNumber = results[0].AccountNumber;
                Close(true);
                return true;
            }

            if (results.Count == 0)
            {
                StatusText = $"No customers match \"{input}\". Use New customer to sign up.";
            }
            else
            {
                StatusText = results.Count == 1
                    ? "1 customer matches"
                    : $"{results.Count} customers match";
                // The first match is highlighted so OK or Edit can act on it without a click.
                SelectedRow = results[0];
            }

            return false;
        }

        protected override void OnExecuteOkCommand(object parameter)
        {
            SelectCurrent();
        }

        /// <summary>
        /// The account is cleared so a cancelled dialog never reports a selection.
        /// </summary>
        protected override void OnExecuteCancelCommand(object parameter)
        {
            _typeAheadTimer.Stop();
            SelectedAccountNumber = null;
            Close(false);
        }
    }
}
