/*
 * Connects a loyalty program to the POS host. The class is exported through MEF both as a custom
 * extension and as the content of an info panel. The constructor builds its repositories over one
 * SQL connection string, checks the license and starts a refresh timer. If the host has registered
 * an ITransaction, it also creates four custom buttons and subscribes to the sale's events. Every
 * way of identifying a member (buttons, the host's own customer selection, an ID scan) sets
 * CurrentLookupResult, and the panel and the redemption flows read it. Redemptions change basket
 * prices right away but wait in two pending lists: tender checks them again, PostCompleted writes
 * them and the earned points to the ledger, a cleared customer reverses them, and a cancel or a
 * new sale discards them.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Data.SqlClient;
using RetailHero.POS.Core.Shared.Contracts.Extensions;
using RetailHero.POS.Core.Shared.Contracts.Models;
using RetailHero.POS.Core.Shared.Enumerations;
using Dormetor.Data;
using Dormetor.Data.Pos;
using Dormetor.Licensing.Client;
using Dormetor.Pos.Panels;
using Dormetor.Pos.Dialogs;
using RetailHero.POS.Contracts;
using RetailHero.POS.Core.Shared.MetaData;
using RetailHero.POS.Core.Shared.Services;
using RetailHero.POS.Core.BaseDialogs;
using Dormetor.Data.Talrizo;
using Dormetor.Domain;

namespace Dormetor.Pos
{
    using System.ComponentModel.Composition;
    using Dormetor.Domain.Ports;

    /// <summary>
    /// Resolves the one shared ITransaction from the POS session's ServiceProvider
    /// instead of constructing a second one.
    /// </summary>
    [Export(typeof(ICustomExtension))]
    [Export(typeof(ICustomInfoPanelContent))]
    [ExtensionMetadata("DormetorLoyaltyExtension", "Custom loyalty and redemption engine", "Dormetor", "6C8B6E3E-9A2E-4E9B-8C1A-7F6D3E9B2A41", 1, 0, 0)]
    public sealed class DormetorLoyaltyExtensionController : ICustomExtension, ICustomInfoPanelContent
    {
        /// <summary>
        /// These command strings are compared exactly with the parameter of CustomActionEvent and
        /// are also written into the Command text of the CustomButtons rows.
        /// EnsureCustomButtonExists only inserts a row when no existing row contains the string.
        /// Renaming one therefore adds a new button and leaves the old row in place, and the old
        /// row raises a command this class ignores.
        /// </summary>
        private const string IdentifyCustomerCommand = "DormetorLoyaltyMember";
        private const string RedeemCommand = "DormetorRedeemReward";
        private const string CustomRedemptionCommand = "DormetorCustomRedemption";
        private const string PurchaseHistoryCommand = "DormetorCustomerHistory";
        /// <summary>
        /// Stays null when the host has not registered ITransaction. In that case no buttons are
        /// created, no events are wired, and the methods that use it either return early or are
        /// never reached.
        /// </summary>
        private ITransaction? _transaction;
        private readonly string _connectionString;
        private readonly ServiceProvider _serviceProvider = ServiceProvider.Instance;
        private readonly MemberLookupService _memberLookupService;
        private readonly IPointsLedgerRepository _pointsLedgerRepository;
        private readonly IRewardRepository _rewardRepository;
        private readonly IEarnRuleRepository _earnRuleRepository;
        private readonly ICustomRedemptionRepository _customRedemptionRepository;
        private readonly ICustomRedemptionSettingsRepository _customRedemptionSettingsRepository;
        private readonly IPosCashierRoleReadAdapter _cashierRoleAdapter;
        private readonly TalrizoDiscountSettingsRepository _discountSettingsRepository;
        private readonly EaivSubmissionRepository _eaivSubmissionRepository;
        private readonly IPosItemReadAdapter _itemAdapter;
        /// <summary>
        /// The same registry is given to the validation pipeline and is used by ApplyRedemption to
        /// resolve a strategy, so one set of strategies both checks and applies a reward.
        /// </summary>
        private readonly RedemptionStrategyRegistry _strategyRegistry = RedemptionStrategyRegistry.CreateDefault();
        private readonly RedemptionValidationPipeline _validationPipeline;
        /// <summary>
        /// A single view instance is returned by InfoPanelContent for the controller's whole
        /// lifetime. RefreshPanel and RenderNoMember draw into it in place.
        /// </summary>
        private readonly CustomerInfoPanelView _panelView = new CustomerInfoPanelView();
        /// <summary>
        /// Holds rewards whose discounts are already on the basket lines but whose points have not
        /// yet been debited. ApplyRedemption adds to it, tender checks it again, PostCompleted
        /// writes it to the ledger, a cleared customer reverses its price changes, and a cancel or
        /// a new sale clears it.
        /// </summary>
        private readonly List<PendingRedemption> _pendingRedemptions = new List<PendingRedemption>();
        /// <summary>
        /// Works like _pendingRedemptions for custom point redemptions. Each entry also carries the
        /// authorizing cashier's ID, which ends up on the custom redemption record at
        /// PostCompleted.
        /// </summary>
        private readonly List<PendingCustomRedemption> _pendingCustomRedemptions = new List<PendingCustomRedemption>();
        /// <summary>
        /// The (transaction number, type) pair last written to the ledger. PostCompleted compares
        /// against it to skip a repeated event. Transaction begin resets it to null.
        /// </summary>
        private (int, TransactionType)? _lastCommittedTransaction;
        /// <summary>
        /// The background refresh first runs one minute after construction and then every six
        /// hours.
        /// </summary>
        private static readonly TimeSpan LicenseRefreshInterval = TimeSpan.FromHours(6);
        private static readonly TimeSpan LicenseFirstRefreshDelay = TimeSpan.FromMinutes(1);
        private LicenseGate? _licenseGate;
        private Timer? _licenseRefreshTimer;
        /// <summary>
        /// A cached status that starts as NotActivated. It is updated at startup, by the timer
        /// callback on a thread-pool thread, and at each transaction begin. The buttons and ID
        /// scans do not rely on it: they call GetLiveLicenseStatus.
        /// </summary>
        private LicenseStatus _licenseStatus = LicenseStatus.NotActivated;
        /// <summary>
        /// Account numbers whose owners said no to joining during this sale, compared
        /// case-insensitively. Selecting the same customer again in the sale does not ask again.
        /// Transaction begin clears the set.
        /// </summary>
        private readonly HashSet<string> _loyaltyDeclinedThisSale =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only the newest sales, ordered by Time, are kept for the history dialog, at most this
        /// many.
        /// </summary>
        private const int PurchaseHistoryMaxSales = 20;
        /// <summary>
        /// Together with _lastFeedbackAt, this records the last popup from ShowIdentifiedFeedback
        /// for the debounce. Both are reset at transaction begin.
        /// </summary>
        private string? _lastFeedbackAccountNumber;
        private DateTime _lastFeedbackAt = DateTime.MinValue;
        private static readonly TimeSpan FeedbackDebounceWindow = TimeSpan.FromSeconds(2);

        /// <summary>
        /// The member identified for the current sale, or null when there is none. It pairs the
        /// host customer record with the loyalty member. The panel, the redemption pickers, tender
        /// and PostCompleted all read it.
        /// </summary>
        public MemberLookupResult? CurrentLookupResult { get; private set; }

        public UIElement InfoPanelContent
        {
            get { return _panelView; }
        }

        public string Title
        {
            get { return "Loyalty"; }
        }

        public DormetorLoyaltyExtensionController()
        {
            // Uses the shared connection settings when they load. Otherwise it falls back to a
            // local server using integrated security.
            _connectionString =
                SharedConnectionSettingsStore.TryLoad()?.ToConnectionString() ??
                "Server=.;Database=LERMH;Integrated Security=true;TrustServerCertificate=true";

            // A failure to install the schema is only logged, and construction goes on.
            // Repositories created below are then used against whatever schema already exists.
            try
            {
                using var conn = new SqlConnection(_connectionString);
                conn.Open();
                SchemaInstaller.Install(conn);
            }
            catch (Exception ex)
            {
                Log($"SchemaInstaller.Install failed: {ex}");
            }

            // This one adapter serves as the reference source for member lookups, as _itemAdapter
            // and as _cashierRoleAdapter. Other methods create their own fresh adapters for each
            // call.
            var posReference = new PosReferenceDataAdapter(_connectionString);
            var memberRepository = new MemberRepository(_connectionString);

            _memberLookupService = new MemberLookupService(posReference, memberRepository);
            _pointsLedgerRepository = new PointsLedgerRepository(_connectionString);
            _rewardRepository = new RewardRepository(_connectionString);
            _earnRuleRepository = new EarnRuleRepository(_connectionString);
            _customRedemptionRepository = new CustomRedemptionRepository(_connectionString);
            _customRedemptionSettingsRepository = new CustomRedemptionSettingsRepository(_connectionString);
            _discountSettingsRepository = new TalrizoDiscountSettingsRepository(_connectionString);
            _eaivSubmissionRepository = new EaivSubmissionRepository(_connectionString);
            _itemAdapter = posReference;
            _cashierRoleAdapter = posReference;
            _validationPipeline = new RedemptionValidationPipeline(_strategyRegistry);
            // The panel shows the no-member state before any transaction event has fired.
            _panelView.RenderNoMember();

            // The gate is evaluated once here. If evaluation throws, _licenseStatus stays
            // NotActivated until the timer or a transaction begin evaluates it again.
            _licenseGate = LicenseConstants.CreateGate();
            try
            {
                _licenseStatus = _licenseGate.Evaluate();
                Log($"License status at startup: {_licenseStatus}");
            }
            catch (Exception ex)
            {
                Log($"License evaluation failed: {ex}");
            }

            // System.Threading.Timer calls back on the thread pool. Keeping it in a field keeps it
            // referenced, so it is not collected and goes on firing.
            _licenseRefreshTimer = new Timer(
                LicenseRefreshTimerCallback,
                null,
                LicenseFirstRefreshDelay,
                LicenseRefreshInterval);

            // Button creation and event wiring share this try. If EnsureCustomButtonExists throws,
            // for example because the database is unreachable, none of the subscriptions after it
            // are made.
            try
            {
                // IsRegistered is checked first, so GetService is only asked for a type the host
                // has registered.
                if (_serviceProvider.IsRegistered(typeof(ITransaction)))
                {
                    _transaction = (ITransaction?)_serviceProvider.GetService(typeof(ITransaction));
                }

                if (_transaction != null)
                {
                    // Each button row is inserted only when missing. The log notes that the POS
                    // has to restart before a new button appears.
                    EnsureCustomButtonExists(
                        IdentifyCustomerCommand,
                        "Loyalty Member",
                        "Identify or sign up a loyalty member");

                    EnsureCustomButtonExists(
                        RedeemCommand,
                        "Redeem Reward",
                        "Redeem a loyalty reward");

                    EnsureCustomButtonExists(
                        CustomRedemptionCommand,
                        "Custom Point Redemption",
                        "Redeem points for a custom dollar value");

                    EnsureCustomButtonExists(
                        PurchaseHistoryCommand,
                        "Customer History",
                        "Show the selected customer's purchase history");

                    _transaction.CustomActionEvent += Transaction_CustomActionEvent;
                    // Adding or changing a basket line redraws the panel, so "will earn" and the
                    // qualifying reward names follow the basket.
                    _transaction.ItemEvent_Added += (item, e) => RefreshPanel();
                    _transaction.ItemEvent_Changed += (item, e) => RefreshPanel();
                    _transaction.TenderEvent_Before += Transaction_TenderEvent_Before;
                    _transaction.TenderEvent_After += Transaction_TenderEvent_Before;
                    // Handles the host's own customer selection. A blank account, or the account
                    // that is already identified, is ignored, so selecting the current member
                    // again does not repeat the lookup or the popup.
                    _transaction.CustomerEvent_Selected += (customer, e) =>
                    {
                        try
                        {
                            if (customer is null || string.IsNullOrWhiteSpace(customer.AccountNumber))
                            {
                                return;
                            }
                            if (CurrentLookupResult?.Customer.AccountNumber == customer.AccountNumber)
                            {
                                return;
                            }

                            // The first lookup passes false. If it finds nothing, the customer is
                            // asked to join, unless they already said no during this sale. Either
                            // way a no is recorded in _loyaltyDeclinedThisSale and the customer
                            // stays a plain host customer.
                            var result = _memberLookupService.FindByPhoneOrAccountNumber(customer.AccountNumber, false);
                            if (result is null)
                            {
                                if (_loyaltyDeclinedThisSale.Contains(customer.AccountNumber) ||
                                    !AskJoinLoyalty($"{customer.FirstName} {customer.LastName}".Trim()))
                                {
                                    _loyaltyDeclinedThisSale.Add(customer.AccountNumber);
                                    Log("Selected customer is not a loyalty member and did not join - left as a plain customer.");
                                    return;
                                }

                                // After the customer agrees, the lookup is repeated with true. If
                                // it still returns null, the sale is left without a member.
                                result = _memberLookupService.FindByPhoneOrAccountNumber(customer.AccountNumber, true);
                                if (result is null)
                                {
                                    return;
                                }
                            }

                            CurrentLookupResult = result;
                            RefreshPanel();
                            ShowIdentifiedFeedback();
                            Log($"Native customer selection auto-identified loyalty member {MaskAccountNumber(result.Member.AccountNumber)}.");
                        }
                        catch (Exception ex)
                        {
                            Log($"CustomerEvent_Selected handler failed: {ex}");
                        }
                    };
                    // Unlike a cancelled transaction, clearing the customer restores the
                    // discounted line prices through the two Remove methods, because the sale
                    // itself goes on.
                    _transaction.CustomerEvent_Cleared += (e) =>
                    {
                        CurrentLookupResult = null;
                        _panelView.RenderNoMember();
                        RemovePendingRedemptions();
                        RemovePendingCustomRedemptions();
                        Log("Native customer cleared - panel reset, pending redemptions reversed.");
                    };
                    // ScanCompleted lets an ID scan on the sale screen identify or sign up a
                    // customer. Begin, Cancelled and PostCompleted drive the per-sale life cycle
                    // of the pending lists.
                    _transaction.TransactionEvent_ScanCompleted += Transaction_ScanCompleted;
                    _transaction.TransactionEvent_Begin += Transaction_TransactionEvent_Begin;
                    _transaction.TransactionEvent_Cancelled += Transaction_TransactionEvent_Cancelled;
                    _transaction.TransactionEvent_PostCompleted += Transaction_TransactionEvent_PostCompleted;
                }

                Log($"DormetorLoyaltyExtensionController constructed. Transaction service resolved: {_transaction != null}");
                // The update agent starts on the thread pool and its task is discarded. It gets
                // IsUpdateBusy to tell whether a sale is under way, Log for output, and a callback
                // that reads the enabled flag from a settings repository.
                _ = Task.Run(() => Dormetor.Licensing.Client.Update.UpdateAgent.Start(
                    "Pos",
                    typeof(DormetorLoyaltyExtensionController).Assembly.GetName().Version,
                    "https://license.vendor.example",
                    IsUpdateBusy,
                    Log,
                    () => new Dormetor.Data.ScanData.ScanDataExtensionSettingsRepository(_connectionString).GetEnabled()));
            }
            catch (Exception ex)
            {
                Log($"DormetorLoyaltyExtensionController constructor failed: {ex}");
            }
        }

        /// <summary>
        /// Reports whether the register is busy. With no transaction service it is never busy. It
        /// is busy when the basket has any line, when the transaction state is Active, or when the
        /// transaction type is one of the six return types.
        /// </summary>
        private bool IsUpdateBusy()
        {
            if (_transaction == null)
            {
                return false;
            }
            if (_transaction.TransactionItemCollection.Count > 0 ||
                _transaction.TransactionState == TransactionState.Active)
            {
                return true;
            }
            var type = _transaction.Transaction_TransactionType;
            return type == TransactionType.ReturnWithoutOriginalRecipt ||
                   type == TransactionType.ReturnWithOriginalRecipt ||
                   type == TransactionType.ReturnForBin ||
                   type == TransactionType.ReturnByCategory ||
                   type == TransactionType.ReturnLayaway ||
                   type == TransactionType.ReturnWorkOrder;
        }

        /// <summary>
        /// The SQL inserts a button only when no row's Command contains the command string. The new
        /// Number is one more than the current maximum, or 1 when the table is empty, because of
        /// ISNULL. The stored Command wraps the string in quotes after CustomActionCommand.
        /// </summary>
        private void EnsureCustomButtonExists(string commandGuid, string caption, string description)
        {
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand(@"
IF NOT EXISTS(SELECT * FROM [CustomButtons] WHERE [Command] LIKE @CommandLike)
INSERT INTO [CustomButtons]
    (Number, Caption, Command, Description, Style)
    VALUES
    (
    (SELECT ISNULL(MAX(Number),0)+1 FROM [CustomButtons]),
    @Caption,
    @Command,
    @Description,
    4
    )", conn);

            cmd.Parameters.AddWithValue("@CommandLike", $"%{commandGuid}%");
            cmd.Parameters.AddWithValue("@Caption", caption);
            cmd.Parameters.AddWithValue("@Command", $"CustomActionCommand \"{commandGuid}\"");
            cmd.Parameters.AddWithValue("@Description", description);

            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            // ExecuteNonQuery reports a positive row count only when the INSERT ran, so the log
            // line is written only for a newly created button.
            if (cmd.ExecuteNonQuery() > 0)
            {
                Log($"Custom button created ({caption}) - POS restart required for it to appear.");
            }
        }

        private LicenseStatus GetLiveLicenseStatus()
        {
            // Debugger attached = fail closed.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                Log("License gate check found a debugger attached - treating as NotActivated (fail closed).");
                return LicenseStatus.NotActivated;
            }
            try
            {
                // When the gate is missing or evaluation throws, the result is NotActivated.
                // Callers block everything except Active, so any failure here turns the feature
                // off.
                return _licenseGate?.Evaluate() ?? LicenseStatus.NotActivated;
            }
            catch (Exception ex)
            {
                Log($"Live license re-check failed, failing closed: {ex}");
                return LicenseStatus.NotActivated;
            }
        }

        private void Transaction_CustomActionEvent(object parameter, EventArgs e)
        {
            try
            {
                // Other extensions' buttons raise the same event; they are left alone here.
                if (!(parameter is string command) ||
                    (command != PurchaseHistoryCommand && command != RedeemCommand &&
                     command != CustomRedemptionCommand && command != IdentifyCustomerCommand))
                {
                    return;
                }

                // Each of this extension's four buttons re-checks the license live, so the cached
                // status never decides this on its own.
                var liveStatus = GetLiveLicenseStatus();
                if (liveStatus != LicenseStatus.Active)
                {
                    RHMessageBox.Show(GetLicenseBlockedMessage(liveStatus));
                    Log($"Transaction_CustomActionEvent blocked - license status is {liveStatus}");
                    return;
                }

                // Each command goes to its own flow and returns. Only IdentifyCustomerCommand
                // continues past these checks.
                if (command == PurchaseHistoryCommand)
                {
                    ShowPurchaseHistory();
                    return;
                }

                if (command == RedeemCommand)
                {
                    OpenRewardPicker();
                    return;
                }

                if (command == CustomRedemptionCommand)
                {
                    OpenCustomRedemptionPicker();
                    return;
                }

                if (command != IdentifyCustomerCommand)
                {
                    return;
                }

                // Native customer already set on the sale: just identify it, no dialog.
                if (!string.IsNullOrWhiteSpace(_transaction?.Customer?.AccountNumber))
                {
                    // This lookup passes true. When it returns null, the code does not stop but
                    // falls through to the search dialog below.
                    var nativeResult = _memberLookupService.FindByPhoneOrAccountNumber(_transaction.Customer.AccountNumber, true);
                    if (nativeResult != null)
                    {
                        CurrentLookupResult = nativeResult;
                        RefreshPanel();
                        ShowIdentifiedFeedback();
                        return;
                    }
                }

                string? selectedAccountNumber = null;
                string? lookupInput = null;

                // The dialog is rebuilt on every pass. After an edit it reopens with the cashier's
                // previous search text. The loop ends on a scanned ID, a sign-up request, a
                // cancel, or a plain selection, which breaks out with the chosen account.
                while (true)
                {
                    var dialogControl = new Dormetor.Pos.Dialogs.CustomerLookupDialog(
                        SearchCustomerRows,
                        lookupInput,
                        FindAccountByScannedDocument);
                    dialogControl.Init(null);

                    var dialog = new RHDialog();
                    dialog.ShowDialog(dialogControl);

                    // An ID scanned inside the dialog goes straight to express sign-up.
                    var scanned = dialogControl.ScannedId;
                    if (scanned != null)
                    {
                        TryExpressSignUp(scanned);
                        return;
                    }

                    if (dialogControl.WantsSignUp)
                    {
                        TrySignUpNewCustomer();
                        return;
                    }

                    // A cancelled dialog, or an accepted one with no row chosen, ends
                    // identification and leaves the current member unchanged.
                    if (!(dialog.DialogResult is bool accepted && accepted) ||
                        string.IsNullOrWhiteSpace(dialogControl.SelectedAccountNumber))
                    {
                        return;
                    }

                    if (!dialogControl.WantsEdit)
                    {
                        selectedAccountNumber = dialogControl.SelectedAccountNumber;
                        break;
                    }

                    // Editing does not identify anyone. After saving or cancelling the edit, the
                    // search dialog opens again.
                    TryEditCustomer(dialogControl.SelectedAccountNumber);
                    lookupInput = dialogControl.LookupInput;
                }

                // The chosen account is looked up again, because the dialog only offered search
                // rows. If it no longer resolves, nothing is attached.
                var typedResult = _memberLookupService.FindByPhoneOrAccountNumber(selectedAccountNumber, true);
                if (typedResult is null)
                {
                    Log("Selected customer no longer resolves via FindByPhoneOrAccountNumber.");
                    return;
                }

                AttachToTransaction(typedResult);
            }
            catch (AmbiguousPosLookupException ex)
            {
                RHMessageBox.Show("Multiple accounts match - please use manual account lookup.");
                Log($"AmbiguousPosLookupException during identification: {ex.Message}");
            }
            catch (Exception ex)
            {
                Log($"Transaction_CustomActionEvent failed: {ex}");
            }
        }

        /// <summary>
        /// The customer is added to the host sale first and only then recorded as the identified
        /// member. The panel and the popup therefore reflect the sale's customer. It is only
        /// reached from handlers wired when _transaction resolved.
        /// </summary>
        private void AttachToTransaction(MemberLookupResult result)
        {
            _transaction!.Customer_Add(result.Customer.AccountNumber, false);
            CurrentLookupResult = result;
            RefreshPanel();
            ShowIdentifiedFeedback();
        }

        /// <summary>
        /// The search callback for CustomerLookupDialog. It returns at most 25 matches, each with a
        /// points balance read from its own ledger, and all balances are taken at one instant
        /// captured before the loop.
        /// </summary>
        private IReadOnlyList<Dormetor.Pos.Dialogs.CustomerSearchRow> SearchCustomerRows(string query)
        {
            var adapter = new PosReferenceDataAdapter(_connectionString);
            var now = DateTimeOffset.Now;
            return adapter.SearchCustomers(query, 25)
                .Select(c =>
                {
                    var ledger = _pointsLedgerRepository.GetByMemberAccountNumber(c.AccountNumber);
                    return new Dormetor.Pos.Dialogs.CustomerSearchRow(
                        c.AccountNumber,
                        c.FirstName,
                        c.LastName,
                        c.PhoneNumber,
                        ledger.GetBalance(now));
                })
                .ToList();
        }

        /// <summary>
        /// Returns the account holding the scanned document, or null. It is null when no document
        /// ID column is configured, when the scan carries no document number, or when no record
        /// matches.
        /// </summary>
        private string? FindAccountByScannedDocument(ScannedIdData scanned)
        {
            var column = _discountSettingsRepository.GetDocumentIdColumn();
            if (string.IsNullOrWhiteSpace(column) || string.IsNullOrWhiteSpace(scanned.DocumentNumber))
            {
                return null;
            }
            return new PosReferenceDataAdapter(_connectionString)
                .FindByDocumentNumber(scanned.DocumentKey, column)
                ?.AccountNumber;
        }

        /// <summary>
        /// ScanCompleted during a Sale: AAMVA license input identifies that customer
        /// (one-scan lookup); unmatched → express sign-up pre-filled from the scan.
        /// Non-Sale transactions pass through untouched.
        /// </summary>
        private void Transaction_ScanCompleted(string input, CancelEventArgs e)
        {
            try
            {
                // Input that is not an ID scan returns without setting Cancel, so the host handles
                // it as an ordinary scan.
                if (!AamvaIdScanParser.LooksLikeIdScan(input))
                {
                    // Wedge may split a long scan, leaving a tail starting with '@' -
                    // log so it shows up.
                    if (input?.StartsWith("@", StringComparison.Ordinal) == true)
                    {
                        Log($"ScanCompleted: '@'-prefixed input of {input.Length} chars not recognised as a full ID scan (wedge split it?).");
                    }
                    return;
                }
                Log($"ScanCompleted: ID scan received ({input.Length} chars).");
                // On any transaction type other than Sales, even a recognised ID scan is left to
                // the host.
                if (_transaction == null || _transaction.Transaction_TransactionType != TransactionType.Sales)
                {
                    return;
                }

                // Cancel is set before the license check, so a blocked ID scan is still kept from
                // the host's item handling.
                e.Cancel = true;
                var liveStatus = GetLiveLicenseStatus();
                if (liveStatus != LicenseStatus.Active)
                {
                    RHMessageBox.Show(GetLicenseBlockedMessage(liveStatus));
                    return;
                }

                // Parse + identify run on the UI thread.
                var dispatcher = System.Windows.Application.Current?.Dispatcher
                    ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
                // BeginInvoke queues the work, so this handler returns, with Cancel already set,
                // before the parse and any dialogs run.
                dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // A failed parse, or a successful parse with no data, shows the parser's
                        // message or a generic one and changes nothing.
                        if (!AamvaIdScanParser.TryParse(input, out var scanned, out var parseError) || scanned == null)
                        {
                            RHMessageBox.Show(parseError ?? "Could not read that ID. Scan again.");
                            return;
                        }
                        HandleScannedIdOnSale(scanned);
                    }
                    catch (AmbiguousPosLookupException ex)
                    {
                        RHMessageBox.Show("More than one customer matches this ID - please use manual lookup.");
                        Log($"AmbiguousPosLookupException on sale-screen ID scan: {ex.Message}");
                    }
                    catch (Exception ex)
                    {
                        Log($"Sale-screen ID scan failed: {ex}");
                    }
                }));
            }
            catch (Exception ex)
            {
                Log($"Transaction_ScanCompleted failed: {ex}");
            }
        }

        /// <summary>
        /// Builds two records. current is the customer already on the sale, read together with its
        /// stored document. holder is whoever owns the scanned document.
        /// ScannedIdCustomerMatch.Decide turns these, plus the last name on the scan, into one
        /// action.
        /// </summary>
        private void HandleScannedIdOnSale(ScannedIdData scanned)
        {
            var documentColumn = _discountSettingsRepository.GetDocumentIdColumn();
            var adapter = new PosReferenceDataAdapter(_connectionString);
            var current = string.IsNullOrWhiteSpace(_transaction?.Customer?.AccountNumber)
                ? null
                : adapter.FindByAccountNumber(_transaction!.Customer.AccountNumber, documentColumn);
            // With no document column configured, or no document key on the scan, holder is null,
            // so no account is treated as owning this ID.
            var holder = string.IsNullOrWhiteSpace(documentColumn) || scanned.DocumentKey is null
                ? null
                : adapter.FindByDocumentNumber(scanned.DocumentKey, documentColumn);

            var action = ScannedIdCustomerMatch.Decide(
                current?.AccountNumber,
                current?.LastName,
                current?.DocumentNumber,
                holder?.AccountNumber,
                scanned.LastName);
            Log($"Sale-screen ID scan: {action}.");

            // The null-forgiving operators in the cases below rely on Decide choosing each case
            // only when the record it uses was found.
            switch (action)
            {
                case ScannedIdAction.AttachHolder:
                    AttachHolder(holder!);
                    break;
                // A sign-up from a scan needs both names read from the ID. Without them the
                // cashier gets a message, and nothing is created.
                case ScannedIdAction.SignUp:
                    if (string.IsNullOrWhiteSpace(scanned.FirstName) || string.IsNullOrWhiteSpace(scanned.LastName))
                    {
                        RHMessageBox.Show("Could not read a name from that ID. Scan again, or use Loyalty Member to sign up.");
                        return;
                    }
                    TryExpressSignUp(scanned);
                    break;
                case ScannedIdAction.AlreadyLinked:
                    RHMessageBox.Show($"ID confirmed: {current!.FirstName} {current.LastName}.");
                    break;
                // The sale switches to the document's owner only if the cashier answers Yes.
                // Otherwise it keeps the current customer.
                case ScannedIdAction.BelongsToOther:
                    if (RHMessageBox.Show(
                        $"This ID belongs to {holder!.FirstName} {holder.LastName}, not {current!.FirstName} {current.LastName}.\n\nSwitch the sale to {holder.FirstName} {holder.LastName}?",
                        "Scanned ID",
                        MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        AttachHolder(holder);
                    }
                    break;
                case ScannedIdAction.CurrentHasDifferentId:
                    RHMessageBox.Show($"{current!.FirstName} {current.LastName} already has a different ID saved. Their profile was not changed.");
                    break;
                // The last names differ here, so the ID is saved to the current customer only
                // after the cashier confirms. LinkToCurrent saves without asking.
                case ScannedIdAction.ConfirmLinkToCurrent:
                    if (RHMessageBox.Show(
                        $"The name on this ID ({scanned.FirstName} {scanned.LastName}) does not match {current!.FirstName} {current.LastName}.\n\nSave this ID to {current.FirstName} {current.LastName}'s profile anyway?",
                        "Scanned ID",
                        MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        LinkIdToCurrent(adapter, current, scanned, documentColumn);
                    }
                    break;
                case ScannedIdAction.LinkToCurrent:
                    LinkIdToCurrent(adapter, current!, scanned, documentColumn);
                    break;
            }
        }

        /// <summary>
        /// Show Customer History: the current sale's customer with their recent sales
        /// and points history.
        /// </summary>
        private void ShowPurchaseHistory()
        {
            try
            {
                var customer = _transaction?.Customer;
                // History is fetched by the customer's numeric ID, so a customer without a
                // positive ID is refused just like one without an account number.
                if (customer is null || string.IsNullOrWhiteSpace(customer.AccountNumber) || customer.ID <= 0)
                {
                    RHMessageBox.Show("Select a customer on the sale first, then press Customer History.");
                    return;
                }

                // A null history collection becomes an empty list. Otherwise the list is ordered
                // newest first by Time and cut to PurchaseHistoryMaxSales.
                var sales = _transaction!.PurchaseHistory_GetCollectionByCustomerId(customer.ID)
                    ?.OrderByDescending(s => s.Time)
                    .Take(PurchaseHistoryMaxSales)
                    .ToList() ?? new List<IPurchaseHistory>();

                // This lookup passes false. A non-member has no ledger, so every points cell is
                // null, the balance is null and the points history is empty.
                var member = _memberLookupService.FindByPhoneOrAccountNumber(customer.AccountNumber, false);
                var ledger = member != null
                    ? _pointsLedgerRepository.GetByMemberAccountNumber(member.Member.AccountNumber)
                    : null;

                // Net points per sale reference, clawback entries excluded.
                var pointsBySale = ledger?.Entries
                    .Where(entry => entry.Type != LedgerEntryType.Clawback)
                    .GroupBy(entry => entry.Reference ?? string.Empty)
                    .ToDictionary(
                        group => group.Key,
                        group => group.Sum(entry => entry.Type == LedgerEntryType.Accrual
                            ? entry.Points
                            : -entry.Points))
                    ?? new Dictionary<string, int>();

                // Unlike the per-sale sums, the points history keeps every entry, clawbacks
                // included, newest first.
                var pointsHistory = ledger?.Entries
                    .OrderByDescending(e => e.OccurredAt)
                    .Select(e => new Dormetor.Pos.Dialogs.PointsHistoryRow(e))
                    .ToList()
                    ?? new List<Dormetor.Pos.Dialogs.PointsHistoryRow>();

                // A sale's points are found by its transaction number as a string. A sale with no
                // matching ledger reference shows null rather than zero.
                var rows = sales
                    .Select(s => new Dormetor.Pos.Dialogs.PurchaseHistorySaleRow(
                        s.TransactionNumber,
                        s.Time,
                        s.Total,
                        pointsBySale.TryGetValue(s.TransactionNumber.ToString(), out var pointsEarned)
                            ? pointsEarned
                            : (int?)null))
                    .ToList();

                // Line details are not loaded here. The dialog calls LoadPurchaseHistoryLines for
                // a sale when it needs that sale's lines.
                var dialogControl = new Dormetor.Pos.Dialogs.PurchaseHistoryDialog(
                    $"{customer.FirstName} {customer.LastName}".Trim(),
                    rows,
                    LoadPurchaseHistoryLines,
                    ledger?.GetBalance(DateTimeOffset.Now),
                    pointsHistory);
                dialogControl.Init(null);
                new RHDialog().ShowDialog(dialogControl);
                Log($"Purchase history shown for {MaskAccountNumber(customer.AccountNumber)}: {rows.Count} sale(s).");
            }
            catch (Exception ex)
            {
                RHMessageBox.Show("Could not load purchase history. Please try again.");
                Log($"ShowPurchaseHistory failed: {ex}");
            }
        }

        private IReadOnlyList<Dormetor.Pos.Dialogs.PurchaseHistoryLineRow> LoadPurchaseHistoryLines(int transactionNumber)
        {
            // Prefer the full purchase-history record's entries; fall back to the
            // entry collection by transaction number.
            var entries = _transaction!
                .PurchaseHistory_GetFullByTransactionNumber(transactionNumber)
                ?.PurchaseHistoryEntryCollection;
            if (entries == null || entries.Count == 0)
            {
                entries = _transaction.PurchaseHistoryEntry_GetCollectionByTransactionNumber(transactionNumber);
            }

            // The description falls back from the entry to its item to the extended description,
            // and may end up null if all are blank. The code falls back to the item's lookup code
            // and then to a label built from ItemID.
            var lines = entries?
                .Select(e => new Dormetor.Pos.Dialogs.PurchaseHistoryLineRow(
                    FirstNonBlank(e.Description, e.Item?.Description, e.ExtendedDescription),
                    FirstNonBlank(e.ItemLookupCode, e.Item?.ItemLookupCode, $"Item #{e.ItemID}"),
                    e.Quantity,
                    e.Price))
                .ToList() ?? new List<Dormetor.Pos.Dialogs.PurchaseHistoryLineRow>();

            // Log the first line's shape for diagnostics.
            var sample = entries?.FirstOrDefault();
            if (sample != null)
            {
                Log($"Purchase history lines for sale #{transactionNumber}: {lines.Count}; first has Description={!string.IsNullOrWhiteSpace(sample.Description)}, " +
                    $"Item={sample.Item != null}, ItemID={sample.ItemID}, Qty={sample.Quantity}, Price={sample.Price}.");
            }
            return lines;
        }

        /// <summary>
        /// Returns the first value that is not null, empty or whitespace, or null when there is
        /// none or when no values are passed.
        /// </summary>
        private static string? FirstNonBlank(params string?[] values)
        {
            return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        }

        /// <summary>
        /// A holder who is not a loyalty member is only added to the sale as a plain customer, with
        /// no join prompt. CurrentLookupResult is left as it was in that case.
        /// </summary>
        private void AttachHolder(PosCustomerRecord holder)
        {
            var result = _memberLookupService.FindByPhoneOrAccountNumber(holder.AccountNumber, false);
            if (result == null)
            {
                _transaction!.Customer_Add(holder.AccountNumber, false);
                Log($"Sale-screen ID scan attached non-member {MaskAccountNumber(holder.AccountNumber)}.");
                return;
            }
            AttachToTransaction(result);
            Log($"Sale-screen ID scan attached {MaskAccountNumber(holder.AccountNumber)}.");
        }

        /// <summary>
        /// Saving is refused when no document column is set. A false result from LinkScannedId
        /// means the customer already has an ID, and nothing is changed.
        /// </summary>
        private void LinkIdToCurrent(PosReferenceDataAdapter adapter, PosCustomerRecord current, ScannedIdData scanned, string column)
        {
            if (string.IsNullOrWhiteSpace(column))
            {
                RHMessageBox.Show("ID saving is off. Set the Document ID column in Dormetor Admin (Talrizo Sync tab).");
                return;
            }
            if (!adapter.LinkScannedId(current.AccountNumber, scanned, column))
            {
                RHMessageBox.Show($"{current.FirstName} {current.LastName} already has an ID saved. Their profile was not changed.");
                return;
            }
            Log($"Scanned ID saved to {MaskAccountNumber(current.AccountNumber)} (empty fields only).");
            RHMessageBox.Show($"ID saved to {current.FirstName} {current.LastName}'s profile.");

            // After a successful save the member is looked up again with false. If the customer is
            // a member, the identified result and the panel are refreshed so they carry the new
            // ID.
            var result = _memberLookupService.FindByPhoneOrAccountNumber(current.AccountNumber, false);
            if (result != null)
            {
                CurrentLookupResult = result;
                RefreshPanel();
            }
        }

        /// <summary>
        /// Edit customer details from the identification dialog.
        /// </summary>
        private void TryEditCustomer(string accountNumber)
        {
            try
            {
                var adapter = new PosReferenceDataAdapter(_connectionString);
                // The lookup passes no document column, because the edit form does not show the
                // document field.
                var record = adapter.FindByAccountNumber(accountNumber, null);
                if (record is null)
                {
                    RHMessageBox.Show("That customer could not be found.");
                    return;
                }

                // The header shows the balance at this moment and is not updated while the dialog
                // stays open.
                var points = _pointsLedgerRepository.GetByMemberAccountNumber(accountNumber).GetBalance(DateTimeOffset.Now);
                var header = $"Account {accountNumber} · {points} points";
                var dialogControl = new Dormetor.Pos.Dialogs.EditCustomerDialog(
                    header,
                    record.DateOfBirth?.ToString("MM/dd/yyyy") ?? string.Empty,
                    record.FirstName,
                    record.LastName,
                    record.PhoneNumber,
                    record.EmailAddress,
                    record.Address,
                    record.City,
                    record.State,
                    record.Zip);
                dialogControl.Init(null);

                // The same dialog and control are reused on every pass, so after a validation
                // message the cashier's typed values are still there.
                var dialog = new RHDialog();
                while (true)
                {
                    dialog.ShowDialog(dialogControl);
                    if (!(dialog.DialogResult is bool saveAccepted && saveAccepted))
                    {
                        return;
                    }

                    // Re-validate on every Save press.
                    PhoneNumber normalizedPhone;
                    try
                    {
                        // PhoneNumber.Create throws ArgumentException for a number it rejects. Its
                        // message is shown in the dialog and the loop shows the form again.
                        normalizedPhone = PhoneNumber.Create(dialogControl.Phone);
                    }
                    catch (ArgumentException argEx)
                    {
                        dialogControl.ShowValidationMessage(argEx.Message);
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(dialogControl.FirstName) || string.IsNullOrWhiteSpace(dialogControl.LastName))
                    {
                        dialogControl.ShowValidationMessage("First and last name are required.");
                        continue;
                    }

                    // Every edited text field is trimmed. Address2 is carried over unchanged from
                    // the loaded record. The last two constructor arguments are passed as null.
                    adapter.UpdateCustomer(
                        new PosCustomerRecord(
                            accountNumber,
                            dialogControl.FirstName.Trim(),
                            dialogControl.LastName.Trim(),
                            dialogControl.Email.Trim(),
                            normalizedPhone.Value,
                            dialogControl.Address.Trim(),
                            record.Address2,
                            dialogControl.City.Trim(),
                            dialogControl.State.Trim(),
                            dialogControl.PostalCode.Trim(),
                            null,
                            null),
                        false);

                    // The identified result is reloaded only when the edited customer is the
                    // current member, so the panel shows the new name.
                    if (CurrentLookupResult?.Customer.AccountNumber == accountNumber)
                    {
                        var refreshed = _memberLookupService.FindByPhoneOrAccountNumber(accountNumber, true);
                        if (refreshed != null)
                        {
                            CurrentLookupResult = refreshed;
                            RefreshPanel();
                        }
                    }

                    Log($"Edited customer: {MaskAccountNumber(accountNumber)}");
                    break;
                }
            }
            catch (Exception ex)
            {
                RHMessageBox.Show("Could not save the customer. Please try again or contact support.");
                Log($"TryEditCustomer failed: {ex}");
            }
        }

        /// <summary>
        /// The prefill arguments come from the express sign-up when the cashier asks to edit the
        /// details. Without a scan nothing is prefilled.
        /// </summary>
        private void TrySignUpNewCustomer(ScannedIdData? prefillScan = null, string? prefillPhone = null, string? prefillEmail = null)
        {
            var dialogControl = new Dormetor.Pos.Dialogs.SignUpDialog();
            dialogControl.Init(null);
            if (prefillScan != null)
            {
                dialogControl.Prefill(prefillScan, prefillPhone, prefillEmail);
            }

            var dialog = new RHDialog();
            while (true)
            {
                dialog.ShowDialog(dialogControl);
                if (!(dialog.DialogResult is bool accepted && accepted))
                {
                    return;
                }

                // EAIV-only mode: no loyalty enrollment - submit the verification
                // to the queue and end the flow.
                if (dialogControl.EaivOnly)
                {
                    if (TrySubmitEaivOnly(dialogControl))
                    {
                        return;
                    }
                    continue;
                }

                // The phone is required and validated first, because the normalized number also
                // becomes the new customer's account number below.
                PhoneNumber normalizedPhone;
                try
                {
                    normalizedPhone = PhoneNumber.Create(dialogControl.Phone);
                }
                catch (ArgumentException argEx)
                {
                    dialogControl.ShowValidationMessage(argEx.Message);
                    continue;
                }

                if (string.IsNullOrWhiteSpace(dialogControl.FirstName) || string.IsNullOrWhiteSpace(dialogControl.LastName))
                {
                    dialogControl.ShowValidationMessage("First and last name are required.");
                    continue;
                }

                // Date of birth is optional here. When it is given, it is parsed with the current
                // culture and stored at offset zero, so the calendar date stays as typed.
                DateTimeOffset? dateOfBirth = null;
                if (!string.IsNullOrWhiteSpace(dialogControl.DateOfBirthRaw))
                {
                    if (!DateTime.TryParse(dialogControl.DateOfBirthRaw, out var parsedDate))
                    {
                        dialogControl.ShowValidationMessage("Date of birth is not a valid date.");
                        continue;
                    }
                    dateOfBirth = new DateTimeOffset(parsedDate, TimeSpan.Zero);
                }

                // The normalized phone is passed twice, as the account number and as the phone
                // number. The document number comes from the form.
                var record = new PosCustomerRecord(
                    normalizedPhone.Value,
                    dialogControl.FirstName,
                    dialogControl.LastName,
                    dialogControl.Email,
                    normalizedPhone.Value,
                    dialogControl.Street,
                    null,
                    dialogControl.City,
                    dialogControl.State,
                    dialogControl.PostalCode,
                    dateOfBirth,
                    dialogControl.DocumentNumber);

                if (CompleteSignUp(record, normalizedPhone, dialogControl.IdScanVerified, dialogControl.ShowValidationMessage))
                {
                    break;
                }
                // false: reopen the form for a retry.
            }
        }

        /// <summary>
        /// Scanned-ID sign-up: the ID data pre-fills the form, the cashier reviews it
        /// and enters the phone.
        /// </summary>
        private void TryExpressSignUp(ScannedIdData scanned)
        {
            // Only continue when the customer wants to join loyalty.
            if (!AskJoinLoyalty($"{scanned.FirstName} {scanned.LastName}".Trim()))
            {
                Log("Scanned ID matched no customer; customer declined loyalty sign-up.");
                return;
            }

            // The phone and email fields start empty. The cashier has to enter the phone before
            // the form can be saved.
            var dialogControl = new Dormetor.Pos.Dialogs.ExpressSignUpDialog(scanned, null, null);
            dialogControl.Init(null);

            var dialog = new RHDialog();
            while (true)
            {
                dialog.ShowDialog(dialogControl);
                if (!(dialog.DialogResult is bool accepted && accepted))
                {
                    return;
                }

                // Express sign-up can jump to the full form.
                if (dialogControl.WantsEditDetails)
                {
                    // The phone and email typed so far are carried into the full sign-up form
                    // together with the scan, and this dialog's flow ends.
                    TrySignUpNewCustomer(scanned, dialogControl.Phone, dialogControl.Email);
                    return;
                }

                PhoneNumber normalized;
                try
                {
                    normalized = PhoneNumber.Create(dialogControl.Phone);
                }
                catch (ArgumentException argEx)
                {
                    dialogControl.ShowValidationMessage(argEx.Message);
                    continue;
                }

                // A blank email is stored as null rather than as an empty string.
                var email = dialogControl.Email.Trim();
                var record = PosCustomerRecord.FromScan(scanned, normalized.Value, email.Length == 0 ? null : email);

                // The data came from a scan, so the record is always passed as ID-verified.
                if (CompleteSignUp(record, normalized, true, dialogControl.ShowValidationMessage))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Shared enroll-and-attach for both sign-up paths. Returns false only when the
        /// insert failed (caller reopens the form); true = handled (signed up,
        /// existing customer attached, or ambiguity surfaced).
        /// </summary>
        private bool CompleteSignUp(PosCustomerRecord record, PhoneNumber phoneNumber, bool idScanVerified, Action<string> showValidation)
        {
            try
            {
                // The scanned ID is checked before the phone, so a document already on file wins
                // over a matching phone number.
                var documentColumn = _discountSettingsRepository.GetDocumentIdColumn();

                // Scanned ID already on file: attach the existing customer instead.
                if (!string.IsNullOrWhiteSpace(record.DocumentNumber) && !string.IsNullOrWhiteSpace(documentColumn))
                {
                    // This lookup passes true. If the owner of the document does not resolve as a
                    // member, the flow goes on to the phone check.
                    var idHit = new PosReferenceDataAdapter(_connectionString).FindByDocumentNumber(record.DocumentNumber, documentColumn);
                    var idExisting = idHit is null ? null : _memberLookupService.FindByPhoneOrAccountNumber(idHit.AccountNumber, true);
                    if (idExisting != null)
                    {
                        RHMessageBox.Show(
                            $"This ID is already signed up: {idExisting.Customer.FirstName} {idExisting.Customer.LastName}. Added to this sale.");
                        AttachToTransaction(idExisting);
                        Log($"Sign-up ID already on file, attached existing: {MaskAccountNumber(idExisting.Customer.AccountNumber)}");
                        return true;
                    }
                }

                // Phone already on file: attach that account instead of creating a new one.
                var existing = _memberLookupService.FindByPhoneOrAccountNumber(phoneNumber.Value, true);
                if (existing != null)
                {
                    RHMessageBox.Show(
                        $"Customer already exists: {existing.Customer.FirstName} {existing.Customer.LastName}. Added to this sale.");
                    AttachToTransaction(existing);
                    Log($"Sign-up phone already on file, attached existing: {MaskAccountNumber(existing.Customer.AccountNumber)}");
                    return true;
                }

                var adapter = new PosReferenceDataAdapter(_connectionString);
                // The host customer is inserted before the loyalty member is enrolled. If
                // enrolment throws, the catch below returns false and the form opens again.
                adapter.InsertCustomer(record, documentColumn);

                // The member is enrolled from the phone number, and CurrentLookupResult pairs it
                // with the inserted record.
                var member = Dormetor.Domain.Member.EnrollFromPhoneNumber(phoneNumber, DateTimeOffset.Now);
                new MemberRepository(_connectionString).Add(member);

                // EAIV submission only for newly created customers, never for an
                // attached existing one.
                TryEnqueueEaivSubmission(record, idScanVerified);

                _transaction!.Customer_Add(record.AccountNumber, false);
                CurrentLookupResult = new MemberLookupResult(record, member);
                RefreshPanel();
                ShowIdentifiedFeedback();
                Log($"Signed up new member: {MaskAccountNumber(member.AccountNumber)}");
                return true;
            }
            catch (AmbiguousPosLookupException ex)
            {
                RHMessageBox.Show("Something matched unexpectedly during sign-up - please try again or contact support.");
                Log($"AmbiguousPosLookupException during sign-up: {ex.Message}");
                return true;
            }
            catch (Exception ex)
            {
                showValidation("Sign-up failed - please try again.");
                Log($"CompleteSignUp insert failed: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Queues an EAIV submission for a newly created customer.
        /// No-op when the EAIV mode is Off, without a verified ID scan carrying a
        /// complete address, or when DOB or email is missing.
        /// Never throws into the sign-up flow - a queue insert failure must not undo
        /// a successful customer creation; caught and logged instead. Returns true only when the
        /// submission was queued.
        /// </summary>
        private bool TryEnqueueEaivSubmission(PosCustomerRecord record, bool idScanVerified)
        {
            // These values are read before the try so the skip logs and the row below use the same
            // values.
            var accountNumber = record.AccountNumber;
            var firstName = record.FirstName;
            var lastName = record.LastName;
            var email = record.EmailAddress;
            var dateOfBirth = record.DateOfBirth;

            try
            {
                // Only the value Off, in any letter case, disables submission. Any other value is
                // passed on as the row's OperatingMode.
                var operatingMode = _discountSettingsRepository.GetEaivMode();
                if (string.Equals(operatingMode, "Off", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // Identity is only certified when a verified scan with a complete
                // address is present on this sign-up record.
                var hasCompleteScannedAddress =
                    idScanVerified &&
                    !string.IsNullOrWhiteSpace(record.Address) &&
                    !string.IsNullOrWhiteSpace(record.City) &&
                    !string.IsNullOrWhiteSpace(record.State) &&
                    !string.IsNullOrWhiteSpace(record.Zip);
                if (!hasCompleteScannedAddress)
                {
                    Log($"EAIV submission skipped for {MaskAccountNumber(accountNumber)}: no verified ID scan, cannot certify identity verification.");
                    return false;
                }

                // DOB and email are both required for the submission.
                if (dateOfBirth is null || string.IsNullOrWhiteSpace(email))
                {
                    Log($"EAIV submission skipped for {MaskAccountNumber(accountNumber)}: AGDC requires DOB and email, one or both missing.");
                    return false;
                }

                // Each call creates a new RequestGuid. The row starts as Pending with zero
                // attempts and no send time. CreatedAt is in UTC, and the birth date is written as
                // MM/dd/yyyy from its own date part.
                var row = new EaivSubmissionRow(
                    RequestGuid: Guid.NewGuid(),
                    OperatingMode: operatingMode,
                    AccountNumber: accountNumber,
                    FirstName: firstName,
                    LastName: lastName,
                    Address1: record.Address,
                    City: record.City,
                    State: record.State,
                    Zip: record.Zip,
                    DateOfBirth: dateOfBirth.Value.ToString("MM/dd/yyyy"),
                    Email: email,
                    CreatedAt: DateTime.UtcNow,
                    SentAt: null,
                    Status: "Pending",
                    LastError: null,
                    Attempts: 0);

                _eaivSubmissionRepository.Enqueue(row);
                Log($"EAIV submission queued for {MaskAccountNumber(accountNumber)} ({operatingMode}).");
                return true;
            }
            catch (Exception ex)
            {
                Log($"TryEnqueueEaivSubmission failed: {ex}");
                return false;
            }
        }

        /// <summary>
        /// EAIV-only mode on SignUpDialog: submits the verification immediately - no
        /// loyalty signup, no tender. Returns true only when the submission was queued
        /// (caller ends the flow).
        /// </summary>
        private bool TrySubmitEaivOnly(Dormetor.Pos.Dialogs.SignUpDialog dialogControl)
        {
            // An EAIV-only submission is refused without a verified scan, before any field is
            // checked.
            if (!dialogControl.IdScanVerified)
            {
                dialogControl.ShowValidationMessage("Scan a valid ID first - EAIV verification requires a real ID scan.");
                return false;
            }

            PhoneNumber normalizedPhone;
            try
            {
                normalizedPhone = PhoneNumber.Create(dialogControl.Phone);
            }
            catch (ArgumentException argEx)
            {
                dialogControl.ShowValidationMessage(argEx.Message);
                return false;
            }

            if (string.IsNullOrWhiteSpace(dialogControl.FirstName) || string.IsNullOrWhiteSpace(dialogControl.LastName))
            {
                dialogControl.ShowValidationMessage("First and last name are required.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(dialogControl.Email))
            {
                dialogControl.ShowValidationMessage("Email is required - AGDC's Choice/Match API requires it.");
                return false;
            }

            // Unlike the loyalty sign-up, the date of birth is required here. The email check
            // above is also specific to this path.
            if (!DateTime.TryParse(dialogControl.DateOfBirthRaw, out var parsedDate))
            {
                dialogControl.ShowValidationMessage("A valid date of birth is required for ID verification.");
                return false;
            }

            // Record for the submission only - no customer is inserted.
            var record = new PosCustomerRecord(
                normalizedPhone.Value,
                dialogControl.FirstName,
                dialogControl.LastName,
                dialogControl.Email,
                normalizedPhone.Value,
                dialogControl.Street,
                null,
                dialogControl.City,
                dialogControl.State,
                dialogControl.PostalCode,
                new DateTimeOffset(parsedDate, TimeSpan.Zero),
                null);

            // TryEnqueueEaivSubmission catches its own errors and skips with only a log line, so
            // its result decides whether the dialog closes.
            if (!TryEnqueueEaivSubmission(record, dialogControl.IdScanVerified))
            {
                // The message lists the three ways the enqueue returns false that this path can
                // still reach, since the names, email and date of birth have already been checked.
                dialogControl.ShowValidationMessage("The verification was not queued: EAIV is Off, the ID scan has no complete address, or the queue could not be written.");
                return false;
            }
            Log($"EAIV-only verification submitted for {MaskAccountNumber(normalizedPhone.Value)} (no loyalty sign-up).");
            return true;
        }

        /// <summary>
        /// Draws the identified member's balance, the points the current basket would earn and the
        /// rewards that currently qualify. With no member it draws the empty state.
        /// </summary>
        private void RefreshPanel()
        {
            try
            {
                if (CurrentLookupResult is null)
                {
                    _panelView.RenderNoMember();
                    return;
                }

                var member = CurrentLookupResult.Member;
                var record = CurrentLookupResult.Customer;
                // GetBalance takes the current time, so the balance can depend on the moment it is
                // read.
                var ledger = _pointsLedgerRepository.GetByMemberAccountNumber(member.AccountNumber);
                var balance = ledger.GetBalance(DateTimeOffset.Now);

                var lineItems = BuildCurrentTransactionLines();
                var fullSnapshot = TransactionSnapshotMapper.Map(lineItems);
                var earningLines = lineItems.Where(l => l.UnitPrice != 0m).ToList(); // zero-priced items don't earn
                // Two snapshots are built. Earning uses only the non-zero-priced lines, while
                // reward qualification below uses the full basket.
                var earningSnapshot = TransactionSnapshotMapper.Map(earningLines);
                var now = DateTimeOffset.Now;
                var earningResult = PointsEarningCalculator.Calculate(earningSnapshot, _earnRuleRepository.GetActiveAsOf(now), now);

                var rewards = _rewardRepository.GetAllEnabled(DateTimeOffset.Now);
                var qualifyingRewardNames = new List<string>();
                foreach (var reward in rewards)
                {
                    // Qualifying is checked without passing alreadyAppliedRewards, so the panel's
                    // list is not narrowed by rewards that are already pending.
                    var redemptionContext = new RedemptionContext(fullSnapshot, reward, null);
                    var validationContext = new RedemptionValidationContext(
                        redemptionContext,
                        DateTimeOffset.Now,
                        availablePoints: balance,
                        transactionNumber: _transaction?.Transaction_Number.ToString() ?? string.Empty);
                    var result = _validationPipeline.Validate(validationContext);
                    if (result.IsValid)
                    {
                        qualifyingRewardNames.Add(reward.Name);
                    }
                }

                // A blank first name falls back to the member's account number for display.
                var memberDisplayName = string.IsNullOrWhiteSpace(record.FirstName) ? member.AccountNumber : record.FirstName;
                _panelView.Render(memberDisplayName, balance, earningResult.TotalPoints, qualifyingRewardNames);

                Log($"Panel refreshed for member {MaskAccountNumber(member.AccountNumber)}: balance={balance}, willEarn={earningResult.TotalPoints}, qualifying={qualifyingRewardNames.Count}");
            }
            catch (Exception ex)
            {
                Log($"RefreshPanel failed: {ex}");
            }
        }

        private static bool AskJoinLoyalty(string customerName)
        {
            // The callers trim the name, so a customer with no first or last name gets the generic
            // wording.
            var name = customerName.Length == 0 ? "This customer" : customerName;
            return RHMessageBox.Show(
                $"{name} is not a loyalty member.\n\nDoes the customer want to join loyalty?",
                "Loyalty",
                MessageBoxButton.YesNo) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Pops the confirmation box when a member is identified, so the cashier
        /// knows loyalty was registered and how many points the customer has.
        /// Debounced (2s, same member) so two identification paths firing together
        /// don't double-pop.
        /// </summary>
        private void ShowIdentifiedFeedback()
        {
            try
            {
                if (CurrentLookupResult is null)
                {
                    return;
                }

                var member = CurrentLookupResult.Member;
                // Example: the same member identified twice 1.5 seconds apart gives one popup. A
                // second identification after 2 seconds, or of a different member, shows again.
                // The time is recorded before the popup is shown.
                var now = DateTime.UtcNow;
                if (member.AccountNumber == _lastFeedbackAccountNumber &&
                    (now - _lastFeedbackAt) < FeedbackDebounceWindow)
                {
                    return;
                }

                _lastFeedbackAccountNumber = member.AccountNumber;
                _lastFeedbackAt = now;

                var record = CurrentLookupResult.Customer;
                var ledger = _pointsLedgerRepository.GetByMemberAccountNumber(member.AccountNumber);
                var balance = ledger.GetBalance(DateTimeOffset.Now);
                var name = string.IsNullOrWhiteSpace(record.FirstName) ? member.AccountNumber : record.FirstName;
                RHMessageBox.Show($"Loyalty member identified: {name} - {balance} pts");
            }
            catch (Exception ex)
            {
                Log($"ShowIdentifiedFeedback failed: {ex}");
            }
        }

        /// <summary>
        /// Tuple order is lookup code, department, category, effective price, quantity.
        /// </summary>
        private List<(string ProductId, string DepartmentId, string CategoryId, decimal UnitPrice, decimal Quantity)> BuildCurrentTransactionLines()
        {
            // With no transaction service the list is empty, which means no points are earned and
            // the snapshots are empty.
            var lines = new List<(string ProductId, string DepartmentId, string CategoryId, decimal UnitPrice, decimal Quantity)>();
            if (_transaction is null)
            {
                return lines;
            }
            foreach (var txItem in _transaction.TransactionItemCollection)
            {
                // When the item is null, the department and category are null. Otherwise the
                // numeric IDs are turned into strings for the snapshot.
                var itemDepartmentId = txItem.Item?.DepartmentID.ToString();
                var itemCategoryId = txItem.Item?.CategoryID.ToString();
                lines.Add((
                    txItem.ItemLookupCode,
                    itemDepartmentId, itemCategoryId,
                    txItem.EffectivePrice,
                    (decimal)txItem.Quantity));
            }
            return lines;
        }

        /// <summary>
        /// Pairs each lookup code with the host's own line object, in basket order, so
        /// DiscountApplier can bind adjustments to real lines. Repeated codes stay as separate
        /// entries.
        /// </summary>
        private IReadOnlyList<(string ProductId, object Line)> BuildRealLineLookup()
        {
            var lookup = new List<(string ProductId, object Line)>();
            if (_transaction is null)
            {
                return lookup;
            }
            foreach (var txItem in _transaction.TransactionItemCollection)
            {
                lookup.Add((txItem.ItemLookupCode, txItem));
            }
            return lookup;
        }

        private void OpenRewardPicker()
        {
            try
            {
                if (CurrentLookupResult is null || _transaction is null)
                {
                    RHMessageBox.Show("Identify a customer first.");
                    return;
                }

                var ledger = _pointsLedgerRepository.GetByMemberAccountNumber(CurrentLookupResult.Member.AccountNumber);
                var balance = ledger.GetBalance(DateTimeOffset.Now);

                var lineItems = BuildCurrentTransactionLines();
                var snapshot = TransactionSnapshotMapper.Map(lineItems);

                // Pending rewards are passed along so two rewards can't both fire on the
                // same product in one basket.
                var candidates = new List<Reward>();
                // Only rewards that pass the pipeline right now are offered, with the member's
                // usage count given as zero.
                foreach (var reward in _rewardRepository.GetAllEnabled(DateTimeOffset.Now))
                {
                    var context = new RedemptionContext(snapshot, reward, selectedProductId: null);
                    var validationContext = new RedemptionValidationContext(
                        context,
                        DateTimeOffset.Now,
                        availablePoints: balance,
                        transactionNumber: _transaction.Transaction_Number.ToString(),
                        usageCountPerMember: 0,
                        alreadyAppliedRewards: _pendingRedemptions.Select(p => p.Reward).ToList());
                    var result = _validationPipeline.Validate(validationContext);
                    if (result.IsValid)
                    {
                        candidates.Add(reward);
                    }
                }

                if (candidates.Count == 0)
                {
                    RHMessageBox.Show("No rewards currently qualify for this transaction.");
                    return;
                }

                var dialogControl = new Dormetor.Pos.Dialogs.RewardPickerDialog();
                dialogControl.Init(null);
                dialogControl.SetChoices(candidates);
                dialogControl.SetCustomerSummary(CustomerSummaryText(balance));

                var dialog = new RHDialog();
                dialog.ShowDialog(dialogControl);
                if (!(dialog.DialogResult is bool accepted && accepted) || dialogControl.SelectedReward is null)
                {
                    return;
                }

                // The reward chosen in the dialog is checked once more in ApplyRedemption against
                // the basket as it is after any free item is added.
                ApplyRedemption(dialogControl.SelectedReward, snapshot, balance);
            }
            catch (AmbiguousPosLookupException ex)
            {
                RHMessageBox.Show("Something matched unexpectedly - please try again or contact support.");
                Log($"AmbiguousPosLookupException during redemption: {ex.Message}");
            }
            catch (Exception ex)
            {
                Log($"OpenRewardPicker failed: {ex}");
            }
        }

        /// <summary>
        /// Member line for the redemption dialogs' info label: name · balance, or just
        /// the balance when no name is known.
        /// </summary>
        private string CustomerSummaryText(int balance)
        {
            var c = CurrentLookupResult?.Customer;
            var name = c is null ? string.Empty : $"{c.FirstName} {c.LastName}".Trim();
            // Example: with no identified customer, or with blank names, and a balance of 120, the
            // text is just "120 points".
            return name.Length > 0 ? $"{name} · {balance} points" : $"{balance} points";
        }

        private void ApplyRedemption(Reward reward, TransactionSnapshot snapshot, int balance)
        {
            // Only the first reward product is used. It is added with quantity 1 when no basket
            // line has its lookup code, and it is not added again when one does.
            if (reward.RewardType == "FreeItem" && reward.RewardProductIds.Count > 0)
            {
                // Free-item reward: add the reward product when it is not already in the basket.
                var targetProductId = reward.RewardProductIds[0];
                var existingLines = BuildCurrentTransactionLines();
                if (!existingLines.Any(l => l.ProductId == targetProductId))
                {
                    _transaction!.TransactionItem_Add(targetProductId, 1);
                }
            }

            // Re-map AFTER we may have added the free item line.
            var freshSnapshot = TransactionSnapshotMapper.Map(BuildCurrentTransactionLines());
            // The pending rewards go in as alreadyAppliedRewards, so a reward cannot stack on a
            // product that an earlier pending reward already used.
            var finalContext = new RedemptionValidationContext(
                new RedemptionContext(freshSnapshot, reward, null),
                DateTimeOffset.Now,
                availablePoints: balance,
                transactionNumber: _transaction!.Transaction_Number.ToString(),
                usageCountPerMember: 0,
                alreadyAppliedRewards: _pendingRedemptions.Select(p => p.Reward).ToList());

            // If this last check fails, the message is shown and no discount is applied. A free
            // item added above stays in the basket.
            var validation = _validationPipeline.Validate(finalContext);
            if (!validation.IsValid)
            {
                RHMessageBox.Show($"This reward no longer qualifies: {validation.Reason}");
                return;
            }

            // The strategy is chosen by RewardType. Its adjustments are worked out on the fresh
            // snapshot and then bound to real lines by product ID.
            var strategy = _strategyRegistry.Resolve(reward.RewardType);
            var result = strategy.Apply(new RedemptionContext(freshSnapshot, reward, null));

            // Map product adjustments to the live transaction lines and apply them.
            var lookup = BuildRealLineLookup();
            var bindings = DiscountApplier.MatchAdjustmentsToLines(result.LineItemAdjustments, lookup);

            // The reason code may be null when the store has no customer-discount code.
            // ResolveDiscountReasonCode logs that case.
            var reasonCode = ResolveDiscountReasonCode();

            DiscountApplier.ApplyToTransaction(_transaction, bindings, reasonCode);

            // Tag the discounted lines as customer discount only for free-item rewards.
            var isFreeItem = reward.RewardType == "FreeItem";
            foreach (var binding in bindings)
            {
                ((ITransactionItem)binding.Line).IsCustomerDiscount = isFreeItem;
            }

            // Only the pending list records the redemption. Points are debited at PostCompleted,
            // and the price change is reversed if the customer is cleared first.
            _pendingRedemptions.Add(new PendingRedemption(reward, result));

            Log($"Applied redemption: {reward.Name} for member {MaskAccountNumber(CurrentLookupResult!.Member.AccountNumber)}, amount={result.DiscountAmount}, reasonCode={reasonCode?.Code ?? "NONE FOUND"}");

            RefreshPanel();
        }

        private void OpenCustomRedemptionPicker()
        {
            try
            {
                if (CurrentLookupResult is null || _transaction is null)
                {
                    RHMessageBox.Show("Identify a customer first.");
                    return;
                }

                var ledger = _pointsLedgerRepository.GetByMemberAccountNumber(CurrentLookupResult.Member.AccountNumber);
                var balance = ledger.GetBalance(DateTimeOffset.Now);

                // The options are built from the live basket. The line the cashier has
                // highlighted, when it matches one, is selected in advance.
                var cartLines = BuildCartLineOptions();
                var selectedLine = TryGetSelectedCartLine(cartLines);

                var entryDialog = new Dormetor.Pos.Dialogs.CustomRedemptionEntryDialog();
                entryDialog.Init(null);
                entryDialog.SetChoices(cartLines, selectedLine);
                entryDialog.SetCustomerSummary(CustomerSummaryText(balance));

                var entryRhDialog = new RHDialog();
                entryRhDialog.ShowDialog(entryDialog);
                if (!(entryRhDialog.DialogResult is bool entryAccepted && entryAccepted))
                {
                    return;
                }

                // A null request means the dialog could not build one, and the flow ends without a
                // message.
                var request = entryDialog.BuildRequest();
                if (request is null)
                {
                    return;
                }

                // Example: asking for 500 points with a balance of 300 is refused here, before the
                // store setting or any authorization is checked.
                if (request.PointsToUse > balance)
                {
                    RHMessageBox.Show($"Cannot redeem {request.PointsToUse} points: only {balance} available.");
                    return;
                }

                var settings = _customRedemptionSettingsRepository.Get();
                if (!settings.Enabled)
                {
                    RHMessageBox.Show("Custom Point Redemption is not enabled for this store.");
                    return;
                }

                // Authorization happens before preview and confirm.
                var overrideSucceeded = TryGetCustomRedemptionOverride(settings, out var authorizingCashierId);
                if (!overrideSucceeded)
                {
                    RHMessageBox.Show("Custom Point Redemption requires manager authorization.");
                    return;
                }

                var snapshot = TransactionSnapshotMapper.Map(BuildCurrentTransactionLines());

                RedemptionResult result;
                try
                {
                    // The calculator signals a request it cannot apply to this basket with
                    // InvalidOperationException. The cashier sees its message and nothing changes.
                    result = CustomRedemptionCalculator.Calculate(request, snapshot);
                }
                catch (InvalidOperationException ex)
                {
                    RHMessageBox.Show($"Cannot apply redemption: {ex.Message}");
                    return;
                }

                // The scope label covers three cases: the whole quantity of one line, the whole
                // transaction, and any other scope, which is shown as that item only.
                var scopeLabel = request.Scope switch
                {
                    CustomRedemptionScope.EntireQuantity => $"{request.ItemDescription} (entire quantity)",
                    CustomRedemptionScope.Transaction => "Entire Transaction",
                    _ => $"{request.ItemDescription} only",
                };
                // Line scope shows the item description; Entire Transaction shows "(all items)".
                var descriptionLabel = request.Scope == CustomRedemptionScope.Transaction
                    ? "(all items)"
                    : (request.ItemDescription ?? string.Empty);

                var confirmDialog = new Dormetor.Pos.Dialogs.CustomRedemptionConfirmDialog();
                confirmDialog.Init(null);
                // Example: a balance of 300 with 120 points used shows 180 as the remaining
                // balance.
                confirmDialog.SetSummary(scopeLabel, descriptionLabel, result.DiscountAmount, request.PointsToUse, balance, balance - request.PointsToUse);

                var confirmRhDialog = new RHDialog();
                confirmRhDialog.ShowDialog(confirmDialog);
                if (!(confirmRhDialog.DialogResult is bool confirmAccepted && confirmAccepted))
                {
                    return;
                }

                var lookup = BuildRealLineLookup();
                var bindings = DiscountApplier.MatchAdjustmentsToLines(result.LineItemAdjustments, lookup);
                var reasonCode = ResolveDiscountReasonCode();
                DiscountApplier.ApplyToTransaction(_transaction, bindings, reasonCode);

                // The authorizing ID is non-null here, because the override only returns true
                // after setting it.
                _pendingCustomRedemptions.Add(new PendingCustomRedemption(request, result, authorizingCashierId!));

                // The ledger debit is deferred to PostCompleted. This log only records the price
                // change and who authorized it.
                Log($"Applied custom redemption: scope={request.Scope}, value={result.DiscountAmount}, points={request.PointsToUse}, member={MaskAccountNumber(CurrentLookupResult.Member.AccountNumber)}, authorizedBy={authorizingCashierId}");

                RefreshPanel();
            }
            catch (Exception ex)
            {
                Log($"OpenCustomRedemptionPicker failed: {ex}");
            }
        }

        // One cart-dropdown option per current transaction line.
        private List<CartLineOption> BuildCartLineOptions()
        {
            var options = new List<CartLineOption>();
            if (_transaction is null)
            {
                return options;
            }

            foreach (var line in _transaction.TransactionItemCollection)
            {
                var description = line.Item?.Description ?? line.ItemLookupCode;
                options.Add(new CartLineOption(line.ItemLookupCode, description, line.EffectivePrice, (decimal)line.Quantity));
            }

            return options;
        }

        // Lets the dialog pre-select the line the cashier had highlighted.
        private CartLineOption? TryGetSelectedCartLine(IReadOnlyList<CartLineOption> cartLines)
        {
            // With no selected line, or no option whose lookup code matches it, nothing is
            // selected in advance. Repeated codes match the first option.
            var selected = _transaction?.SelectedItem;
            if (selected is null)
            {
                return null;
            }
            return cartLines.FirstOrDefault(l => l.ProductId == selected.ItemLookupCode);
        }

        /// <summary>
        /// Asks for a cashier override login and checks the logged-in cashier's POS
        /// user roles against the roles authorized in the settings. The override is
        /// always logged off afterwards and the original cashier restored.
        /// </summary>
        private bool TryGetCustomRedemptionOverride(CustomRedemptionSettings settings, out string? authorizingCashierId)
        {
            // The out value is set to null first, so every false return leaves it null.
            authorizingCashierId = null;
            if (_transaction is null)
            {
                Log("TryGetCustomRedemptionOverride: _transaction is null - denying.");
                return false;
            }

            // Capture the override login through a handler.
            var securityModel = new RetailHero.POS.Models.Transaction.SecurityModel();
            var originalCashier = _transaction.Security.CurrentCashier;
            ICashier? loggedInCashier = null;
            // The handler records the cashier from the override login event, and loggedInCashier
            // is read right after the dialog call returns.
            void onLoginSuccess(ICashier cashier) => loggedInCashier = cashier;
            _transaction.SecurityEvent_CashierOverride_LoginSuccess += onLoginSuccess;
            try
            {
                securityModel.Security_CashierOverride_InvokeLoginDialog();
                if (loggedInCashier is null)
                {
                    Log("TryGetCustomRedemptionOverride: override login did not complete, denying.");
                    return false;
                }

                // Roles are read by the cashier's numeric ID. A single authorized role is enough.
                var roleNames = _cashierRoleAdapter.GetPosUserRoleNamesByCashierId(loggedInCashier.ID);
                var isAuthorized = roleNames.Any(name => UnderCostRule.IsRoleAuthorized(name, settings.AuthorizedPosUserRoles));
                // The log line records the override cashier's number, name and role names, plus
                // whether they were authorized.
                Log($"TryGetCustomRedemptionOverride: cashier {loggedInCashier.Number} ({loggedInCashier.Name}) POSUserRoles=[{string.Join(", ", roleNames)}] isAuthorized={isAuthorized}");
                if (!isAuthorized)
                {
                    RHMessageBox.Show("Override denied: this account's POS User Role is not authorized for Custom Point Redemption.");
                    return false;
                }

                // The stored id is the authorizing cashier's ID, and it ends up on the custom
                // redemption record.
                authorizingCashierId = loggedInCashier.ID.ToString();
                return true;
            }
            catch (Exception ex)
            {
                Log($"TryGetCustomRedemptionOverride failed: {ex}");
                return false;
            }
            finally
            {
                // Log the override off, then explicitly restore the original cashier.
                var loggedOff = false;
                void onLogoutSuccess(ICashier cashier) => loggedOff = true;
                _transaction.SecurityEvent_CashierOverride_LoginSuccess -= onLoginSuccess;
                _transaction.SecurityEvent_CashierOverride_LogoutSuccess += onLogoutSuccess;
                try
                {
                    securityModel.Security_CashierOverride_LogOff();
                }
                finally
                {
                    // The logout handler is removed even if LogOff throws, so handlers do not pile
                    // up on the transaction across calls.
                    _transaction.SecurityEvent_CashierOverride_LogoutSuccess -= onLogoutSuccess;
                }

                // If no cashier was captured before the override, the restore step is skipped.
                if (originalCashier is not null)
                {
                    try
                    {
                        _transaction.Security.Security_SetCashierForTransaction(originalCashier);
                    }
                    catch (Exception ex)
                    {
                        Log($"TryGetCustomRedemptionOverride: Security_SetCashierForTransaction(originalCashier) failed: {ex}");
                    }
                }

                Log($"TryGetCustomRedemptionOverride: LogOff called, LogoutSuccess fired: {loggedOff}, restored original cashier: {originalCashier?.Number ?? "(none captured)"}");
            }
        }

        private void RemovePendingRedemptions()
        {
            // Nothing is done without a transaction service or with no pending rewards. The list
            // is cleared only after every adjustment has been processed.
            if (_transaction is null || _pendingRedemptions.Count == 0)
            {
                return;
            }

            try
            {
                // The lookup is keyed by ItemLookupCode. Of two lines with the same code the first
                // is kept: it is the one that was in the basket when the reward was applied.
                var lineLookup = BuildRealLineLookup().GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.First().Line);
                var postedReasonCode = ResolveDiscountReasonCode();
                foreach (var pending in _pendingRedemptions)
                {
                    foreach (var adjustment in pending.Result.LineItemAdjustments)
                    {
                        // Adjustments of zero or less are skipped, and so are products no longer
                        // in the basket.
                        if (adjustment.Amount <= 0m) continue;
                        if (!lineLookup.TryGetValue(adjustment.ProductId, out var itemObj)) continue;
                        var line = (ITransactionItem)itemObj;
                        // The price is restored by adding the stored discount, per unit, back onto
                        // the current effective price. Example: a line at 5.00 discounted by 2.00 now
                        // shows 3.00 and is set back to 5.00. This only holds if the line's price
                        // has not been changed again since the discount.
                        var restored = line.EffectivePrice + adjustment.Amount / (decimal)line.Quantity;
                        // The cast on null picks the string overload of
                        // TransactionItem_SetPriceManual when no reason code exists.
                        if (postedReasonCode != null)
                        {
                            _transaction.TransactionItem_SetPriceManual(line, restored, postedReasonCode);
                        }
                        else
                        {
                            _transaction.TransactionItem_SetPriceManual(line, restored, (string?)null);
                        }

                        // Clears the customer-discount flag that ApplyRedemption set on free-item
                        // lines.
                        line.IsCustomerDiscount = false;
                        Log($"RemovePendingRedemptions: restored {line.ItemLookupCode} to {restored:C} (reward '{pending.Reward.Name}' removed).");
                    }
                }

                _pendingRedemptions.Clear();
            }
            catch (Exception ex)
            {
                Log($"RemovePendingRedemptions failed: {ex}");
            }
        }

        /// <summary>
        /// Mirrors RemovePendingRedemptions for custom redemptions, using the same per-unit
        /// restore. It does not touch IsCustomerDiscount, which the custom redemption path never
        /// sets.
        /// </summary>
        private void RemovePendingCustomRedemptions()
        {
            if (_transaction is null || _pendingCustomRedemptions.Count == 0)
            {
                return;
            }

            try
            {
                var lineLookup = BuildRealLineLookup().GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.First().Line);
                var postedReasonCode = ResolveDiscountReasonCode();
                foreach (var pending in _pendingCustomRedemptions)
                {
                    foreach (var adjustment in pending.Result.LineItemAdjustments)
                    {
                        if (adjustment.Amount <= 0m) continue;
                        if (!lineLookup.TryGetValue(adjustment.ProductId, out var itemObj)) continue;
                        var line = (ITransactionItem)itemObj;
                        var restored = line.EffectivePrice + adjustment.Amount / (decimal)line.Quantity;
                        if (postedReasonCode != null)
                        {
                            _transaction.TransactionItem_SetPriceManual(line, restored, postedReasonCode);
                        }
                        else
                        {
                            _transaction.TransactionItem_SetPriceManual(line, restored, (string?)null);
                        }

                        Log($"RemovePendingCustomRedemptions: restored {line.ItemLookupCode} to {restored:C} (custom redemption removed).");
                    }
                }

                _pendingCustomRedemptions.Clear();
            }
            catch (Exception ex)
            {
                Log($"RemovePendingCustomRedemptions failed: {ex}");
            }
        }

        /// <summary>
        /// Looks for the code passed in, LOYALTY by default, among CustomerDiscount reason codes.
        /// Failing that it takes the first CustomerDiscount code, and it returns null when there
        /// are none or when the lookup throws.
        /// </summary>
        private IReasonCode? ResolveDiscountReasonCode(string preferredCode = "LOYALTY")
        {
            try
            {
                var chosen = _transaction!.ReasonCode_GetByCode(preferredCode, ReasonCodeType.CustomerDiscount);
                if (chosen != null)
                {
                    return chosen;
                }

                // Fallback: first CustomerDiscount reason code configured in this store's DB.
                // Only null if no such code exists at all - logged so it's findable.
                var fallback = _transaction.ReasonCode_GetCollection(ReasonCodeType.CustomerDiscount).FirstOrDefault();
                if (fallback is null)
                {
                    Log($"ResolveDiscountReasonCode: no CustomerDiscount reason code configured in RMH - discount will silently no-op. Create one in Store Manager (Reason Codes > Customer Discount), ideally coded {preferredCode}.");
                }
                return fallback;
            }
            catch (Exception ex)
            {
                Log($"ResolveDiscountReasonCode failed: {ex}");
                return null;
            }
        }

        private void Transaction_TenderEvent_Before(object sender, CancelEventArgs e)
        {
            // Only sales are checked. Returns and other transaction types tender without these
            // checks.
            if (_transaction is null || _transaction.Transaction_TransactionType != TransactionType.Sales)
            {
                return;
            }

            try
            {
                // With no pending redemptions, tender goes ahead untouched.
                if (_pendingRedemptions.Count > 0 || _pendingCustomRedemptions.Count > 0)
                {
                    // Pending discounts without an identified member block tender, since
                    // PostCompleted could not debit anyone for them.
                    if (CurrentLookupResult is null)
                    {
                        e.Cancel = true;
                        RHMessageBox.Show("Cannot complete sale: a loyalty reward is applied but the member is no longer identified. Re-identify the member or remove the discounted item.");
                        return;
                    }

                    // Final cap re-check at tender.
                    var lineItems = BuildCurrentTransactionLines();
                    var snapshot = TransactionSnapshotMapper.Map(lineItems);
                    var ledger = _pointsLedgerRepository.GetByMemberAccountNumber(CurrentLookupResult.Member.AccountNumber);
                    var balance = ledger.GetBalance(DateTimeOffset.Now);
                    // At tender, each pending reward is validated again against the current basket
                    // and balance. Unlike the picker, it does not pass alreadyAppliedRewards here.
                    foreach (var pending in _pendingRedemptions)
                    {
                        var context = new RedemptionValidationContext(
                            new RedemptionContext(snapshot, pending.Reward, null),
                            DateTimeOffset.Now,
                            availablePoints: balance,
                            transactionNumber: _transaction.Transaction_Number.ToString());
                        var result = _validationPipeline.Validate(context);
                        if (!result.IsValid)
                        {
                            e.Cancel = true;
                            RHMessageBox.Show($"Cannot complete sale: the reward '{pending.Reward.Name}' no longer qualifies ({result.Reason}). Remove it or restore the basket.");
                            return;
                        }
                    }

                    // Combined-redemption overdraft guard: pending reward and custom
                    // redemptions together must fit the member's balance.
                    if (_pendingCustomRedemptions.Count > 0)
                    {
                        // Each reward was already checked above against the whole balance. This
                        // sum catches the mix of both kinds. Example: rewards needing 100 plus a
                        // custom 250 make 350, which blocks tender with a balance of 300.
                        var combinedProposed = _pendingRedemptions.Sum(p => p.Reward.PointsRequired)
                            + _pendingCustomRedemptions.Sum(p => p.Request.PointsToUse);
                        if (combinedProposed > balance)
                        {
                            e.Cancel = true;
                            RHMessageBox.Show($"Cannot complete sale: pending point redemptions exceed the member's current balance.");
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while checking blocks the tender instead of letting unverified
                // discounts through.
                e.Cancel = true;
                RHMessageBox.Show("Cannot verify redemption eligibility - sale blocked pending manual review.");
                Log($"Transaction_TenderEvent_Before failed: {ex}");
            }
        }

        private void Transaction_TransactionEvent_Begin()
        {
            try
            {
                // Resets every piece of per-sale state: the member, both pending lists, the panel,
                // the debounce, the dedupe pair and the declined set. Prices are not restored,
                // because a new sale has a new basket.
                CurrentLookupResult = null;
                _pendingRedemptions.Clear();
                _pendingCustomRedemptions.Clear();
                _panelView.RenderNoMember();
                _lastFeedbackAccountNumber = null;
                _lastFeedbackAt = DateTime.MinValue;
                _lastCommittedTransaction = null;
                _loyaltyDeclinedThisSale.Clear();

                if (_licenseGate is not null)
                {
                    // The license is evaluated again at the start of each sale. An unactivated
                    // register gets the activation dialog, and any cashier notice is shown after
                    // that.
                    _licenseStatus = _licenseGate.Evaluate();
                    if (_licenseStatus == LicenseStatus.NotActivated)
                    {
                        _licenseStatus = TryActivateInteractively();
                    }
                    ShowLicenseNoticeIfDue();
                }

                Log("New transaction started - session state cleared.");
            }
            catch (Exception ex)
            {
                Log($"Transaction_TransactionEvent_Begin failed: {ex}");
            }
        }

        private void Transaction_TransactionEvent_Cancelled()
        {
            try
            {
                // Both lists are dropped without any ledger write and without restoring prices.
                Log($"Transaction cancelled - discarding {_pendingRedemptions.Count} pending redemption(s) and {_pendingCustomRedemptions.Count} pending custom redemption(s) without committing.");
                _pendingRedemptions.Clear();
                _pendingCustomRedemptions.Clear();
            }
            catch (Exception ex)
            {
                Log($"Transaction_TransactionEvent_Cancelled failed: {ex}");
            }
        }

        private void Transaction_TransactionEvent_PostCompleted(int transactionNumber, TransactionType transactionType)
        {
            try
            {
                // Without an identified member nothing is written, and the pending lists are left
                // for Begin or Cancelled to clear.
                if (CurrentLookupResult is null)
                {
                    return;
                }

                // Dedupe: PostCompleted can re-fire for the same committed transaction;
                // skip it so the ledger isn't written twice.
                if (_lastCommittedTransaction == (transactionNumber, transactionType))
                {
                    Log($"Transaction_TransactionEvent_PostCompleted fired again for already-committed transaction {transactionNumber} ({transactionType}) - skipping to avoid double-writing to the ledger.");
                    return;
                }

                // One ledger object is loaded and extended in memory. Each new entry is the last
                // one in Entries and is appended to the repository right after it is added.
                var accountNumber = CurrentLookupResult.Member.AccountNumber;
                var ledger = _pointsLedgerRepository.GetByMemberAccountNumber(accountNumber);

                var redemptionsCommitted = _pendingRedemptions.Count;
                try
                {
                    foreach (var pending in _pendingRedemptions)
                    {
                        // Each reward debits its PointsRequired, with the transaction number as
                        // the reference that purchase history later groups by.
                        ledger.AddRedemption(pending.Reward.PointsRequired, DateTimeOffset.Now, transactionNumber.ToString());
                        var redemptionEntry = ledger.Entries[ledger.Entries.Count - 1];
                        _pointsLedgerRepository.AppendEntry(accountNumber, redemptionEntry);
                    }
                }
                catch (Exception ex)
                {
                    // A failure partway leaves an unknown state: log it and drop the rest
                    // rather than retrying, so nothing is debited twice.
                    Log($"Redemption commit FAILED partway for transaction {transactionNumber}, member {MaskAccountNumber(accountNumber)} - abandoning the remaining pending redemption(s) rather than retrying, to avoid double-debiting the ones that already committed. Needs manual reconciliation: {ex}");
                }
                finally
                {
                    // The list is cleared and the pair recorded even after a failure, so a repeat
                    // event cannot debit again. Because the pair is set here, a repeat also skips
                    // the custom and earning steps that follow.
                    _pendingRedemptions.Clear();
                    _lastCommittedTransaction = (transactionNumber, transactionType);
                }

                var customCommitted = _pendingCustomRedemptions.Count;
                try
                {
                    foreach (var pending in _pendingCustomRedemptions)
                    {
                        var record = CustomRedemptionRecord.Create(
                            pending.Request.Scope,
                            pending.Request.ProductId,
                            pending.Request.ItemDescription,
                            pending.Request.Quantity,
                            pending.Result.DiscountAmount,
                            pending.Request.PointsToUse,
                            transactionNumber.ToString(),
                            accountNumber,
                            pending.AuthorizingCashierId,
                            DateTimeOffset.Now);

                        // Custom debits use the record's LedgerReference as their reference. The
                        // ledger entry is appended before the record, so a failure between the two
                        // leaves a debit with no record.
                        ledger.AddRedemption(pending.Request.PointsToUse, DateTimeOffset.Now, record.LedgerReference);
                        var customEntry = ledger.Entries[ledger.Entries.Count - 1];
                        _pointsLedgerRepository.AppendEntry(accountNumber, customEntry);
                        _customRedemptionRepository.Append(record);
                    }
                }
                catch (Exception ex)
                {
                    Log($"Custom redemption commit FAILED partway for transaction {transactionNumber}, member {MaskAccountNumber(accountNumber)} - abandoning the remaining pending custom redemption(s) rather than retrying, to avoid double-debiting the ones that already committed. Needs manual reconciliation: {ex}");
                }
                finally
                {
                    _pendingCustomRedemptions.Clear();
                }

                // Non-sale transactions still have their redemptions written, but earn and claw
                // back nothing.
                if (transactionType != TransactionType.Sales)
                {
                    Log($"Transaction {transactionNumber} is {transactionType}, not Sales - {redemptionsCommitted} redemption(s) committed, earning skipped.");
                    return;
                }

                var postedAt = DateTimeOffset.Now;
                // The lines are read again from the posted transaction. Unlike RefreshPanel,
                // zero-priced lines are not filtered out here.
                var committedLineItems = BuildCurrentTransactionLines();
                Log($"PostCompleted read {committedLineItems.Count} line(s) from the posted transaction for earning.");
                var earningResult = PointsEarningCalculator.Calculate(
                    TransactionSnapshotMapper.Map(committedLineItems),
                    _earnRuleRepository.GetActiveAsOf(postedAt),
                    postedAt);

                if (earningResult.TotalPoints > 0)
                {
                    try
                    {
                        // A positive total becomes an accrual carrying the calculator's expiry.
                        ledger.AddAccrual(earningResult.TotalPoints, postedAt, earningResult.ExpiresAt, transactionNumber.ToString());
                        var earningEntry = ledger.Entries[ledger.Entries.Count - 1];
                        _pointsLedgerRepository.AppendEntry(accountNumber, earningEntry);
                    }
                    catch (Exception ex)
                    {
                        Log($"Earning commit FAILED for transaction {transactionNumber}, member {MaskAccountNumber(accountNumber)} - {earningResult.TotalPoints} point(s) were NOT credited and will not be retried. Needs manual reconciliation: {ex}");
                        return;
                    }
                }

                // Negative earning is clawed back.
                if (earningResult.TotalPoints < 0)
                {
                    try
                    {
                        // The clawback is stored as a positive amount. Example: a total of -30
                        // writes a clawback of 30. A total of zero writes nothing.
                        ledger.AddClawback(-earningResult.TotalPoints, postedAt, transactionNumber.ToString());
                        var clawbackEntry = ledger.Entries[ledger.Entries.Count - 1];
                        _pointsLedgerRepository.AppendEntry(accountNumber, clawbackEntry);
                    }
                    catch (Exception ex)
                    {
                        Log($"Clawback commit FAILED for transaction {transactionNumber}, member {MaskAccountNumber(accountNumber)} - {-earningResult.TotalPoints} point(s) were NOT clawed back and will not be retried. Needs manual reconciliation: {ex}");
                        return;
                    }
                }

                Log($"Committed {redemptionsCommitted} redemption(s), {customCommitted} custom redemption(s), and {earningResult.TotalPoints} earned point(s) (negative = clawed back) to ledger for transaction {transactionNumber}, member {MaskAccountNumber(accountNumber)}.");
            }
            catch (Exception ex)
            {
                Log($"Transaction_TransactionEvent_PostCompleted failed: {ex}");
            }
        }

        /// <summary>
        /// Interactive activation, shown when the register is still NotActivated at the
        /// start of a transaction.
        /// </summary>
        private LicenseStatus TryActivateInteractively()
        {
            try
            {
                var dialogControl = new Dormetor.Pos.Dialogs.LicenseActivationDialog();
                dialogControl.Init(null);
                // The dialog calls this handler with the entered key. After the dialog closes, the
                // gate is evaluated again whether or not activation succeeded.
                dialogControl.SetActivationHandler(key => _licenseGate!.ActivateExtensionAsync(key, "Pos", LicenseConstants.ExtensionVersion));
                var dialog = new RHDialog();
                dialog.ShowDialog(dialogControl);
                return _licenseGate!.Evaluate();
            }
            catch (Exception ex)
            {
                Log($"License activation dialog failed: {ex}");
                return LicenseStatus.NotActivated;
            }
        }

        /// <summary>
        /// The method is async void, so an exception that escaped it would be raised on the thread
        /// pool with nothing here to catch it. Everything is therefore caught inside.
        /// </summary>
        private async void LicenseRefreshTimerCallback(object? state)
        {
            try
            {
                if (_licenseGate is null)
                {
                    return;
                }
                await _licenseGate.RefreshAsync(LicenseConstants.ExtensionVersion);
                _licenseStatus = _licenseGate.Evaluate();
                Log($"License background refresh completed. Status: {_licenseStatus}");
            }
            catch (Exception ex)
            {
                Log($"License background refresh failed: {ex}");
            }
        }

        private static string GetLicenseBlockedMessage(LicenseStatus status)
        {
            // NotActivated, and any status without its own case, gets the not-licensed wording.
            return status switch
            {
                LicenseStatus.Expired => "This store's license has expired. Contact your administrator.",
                LicenseStatus.Suspended => "This store's license has been suspended. Contact your administrator.",
                LicenseStatus.DeviceMismatch => "License is bound to different hardware. Contact your administrator.",
                LicenseStatus.OfflineFailOpen =>
                    "Dormetor couldn't reach its license server for too long, so this feature is paused until it reconnects. Sales are not affected.",
                _ => "This register is not licensed. Contact your administrator.",
            };
        }

        private void ShowLicenseNoticeIfDue()
        {
            try
            {
                var notice = _licenseGate?.CashierNotice();
                if (notice is null)
                {
                    return; // nothing to say
                }
                // The notice is shown only when TryClaimDailyNotice returns true. Otherwise it is
                // skipped without a log line.
                var claimed = LicenseGate.TryClaimDailyNotice(null, null);
                if (claimed)
                {
                    Log($"License notice shown: {notice}");
                    RHMessageBox.Show(notice);
                }
            }
            catch (Exception ex)
            {
                Log($"License notice failed: {ex}");
            }
        }

        /// <summary>Customer phones are PII - never log the full number.</summary>
        private static string MaskAccountNumber(string? accountNumber)
        {
            // Example: an eight-character account ending in 2345 becomes four asterisks followed
            // by 2345. A null account, or one of four characters or fewer, becomes three
            // asterisks.
            if (accountNumber != null && accountNumber.Length > 4)
            {
                return new string('*', accountNumber.Length - 4) + accountNumber.Substring(accountNumber.Length - 4);
            }
            return "***";
        }

        private static void Log(string message)
        {
            try
            {
                // Each line is prefixed with a round-trip local timestamp and appended to one file
                // in the common application data folder. Any failure, including a write that
                // collides with another thread, is swallowed so logging never throws into a
                // caller.
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dormetor", "logs");
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "DormetorLoyaltyExtension.log"), $"{DateTime.Now:O} {message}{Environment.NewLine}");
            }
            catch
            {
            }
        }
    }
}
