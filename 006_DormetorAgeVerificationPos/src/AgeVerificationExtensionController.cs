using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.SqlClient;
using RetailHero.POS.Core.BaseDialogs;
using RetailHero.POS.Core.Shared.Contracts.Extensions;
using RetailHero.POS.Core.Shared.Contracts.Models;
using RetailHero.POS.Core.Shared.Enumerations;
using RetailHero.POS.Core.Shared.MetaData;
using RetailHero.POS.Core.Shared.Services;
using Dormetor.AgeVerification.Pos.Dialogs;
using Dormetor.Data;
using Dormetor.Data.Talrizo;
using Dormetor.Data.Pos;
using Dormetor.Data.ScanData;
using Dormetor.Domain;
using Dormetor.Domain.Ports;
using Dormetor.Licensing.Client;

namespace Dormetor.AgeVerification.Pos
{
    [Export(typeof(ICustomExtension))]
    [Export(typeof(ICustomInfoPanelContent))]
    [ExtensionMetadata(
        "DormetorAgeVerificationExtension",
        "Age-restricted item verification: immediate scan-time gate, tender-time backstop, audit log",
        "Dormetor",
        "E1A2B3C4-6D7E-48F9-A0B1-C2D3E4F5A6B7",
        1,
        0,
        0)]
    /// <summary>
    /// Dormetor age-verification extension.
    ///
    /// Two stages, one shared state (AgeGateSession: the DOB and manual
    /// cashier confirmations recorded this sale):
    ///   1. Known path: ItemEvent_AddedBefore runs the age-gate popup
    ///      (GateItem()) and cancels the line's add unless it passes
    ///      (failed attempts and pass/fail audit rows are written as
    ///      it happens).
    ///   2. Fallbacks: if ItemEvent_Added caught a restricted line whose
    ///      AddedBefore cancel did not stop the add, PostRemoveLine() removes
    ///      it right after the add; ItemEvent_Changed gates a line whose data
    ///      was not populated yet at AddedBefore/Added time. Then
    ///      TenderEvent_Before/After re-check every line and block tender if
    ///      anything is still unverified.
    /// GateItem() also skips items a previous line's pass already covered
    /// (AgeGateSession.Evaluate), so one ID check covers a sale's stacked
    /// same-age restricted lines without duplicate popups.
    /// </summary>
    public sealed class AgeVerificationExtensionController : ICustomExtension, ICustomInfoPanelContent
    {
        private const string NoCheckText = "No age check this sale.";
        private const string ReceiptLinePrefix = "Age Verified";

        public UIElement InfoPanelContent => _infoPanelText ??= new TextBlock
        {
            Text = _panelLine,
            Margin = new Thickness(8),
            FontSize = 16,
            TextWrapping = TextWrapping.Wrap
        };

        public string Title => "Age Check";

        private string _panelLine = NoCheckText;
        private TextBlock _infoPanelText;
        private readonly ServiceProvider _serviceProvider = ServiceProvider.Instance;
        private ITransaction _transaction;
        private readonly string _connectionString;
        private readonly IAgeRestrictionRuleRepository _ageRestrictionRuleRepository;
        private readonly IAgeVerificationAuditLogRepository _ageVerificationAuditLogRepository;
        private readonly TalrizoDiscountSettingsRepository _discountSettingsRepository;
        private readonly EaivSubmissionRepository _eaivSubmissionRepository;
        private readonly IPosCustomerReadAdapter _customerReadAdapter;
        private readonly AgeGateSession _ageSession = new AgeGateSession();
        private int _receiptAge;
        private ITransactionItem _gatedInBefore;
        private bool _gatedInBeforeKept;
        private bool _addedBeforeSenderLogged;
        private bool _gateDialogOpen;
        private bool _salePosting;

        private LicenseGate _licenseGate;
        private System.Threading.Timer _licenseRefreshTimer;

        private LicenseStatus _licenseStatus = LicenseStatus.NotActivated;

        /// <summary>
        /// Lines cancelled at AddedBefore or queued for removal. References,
        /// not line codes, so a fresh same-code line still gets evaluated.
        /// </summary>
        private readonly HashSet<ITransactionItem> _pendingRemoval =
            new HashSet<ITransactionItem>(ReferenceComparer.Instance);

        /// <summary>
        /// Lines the changed path already ran through the age gate this sale,
        /// so a later Added notification for them does not gate them again.
        /// </summary>
        private readonly HashSet<ITransactionItem> _gatedLines =
            new HashSet<ITransactionItem>(ReferenceComparer.Instance);

        /// <summary>
        /// How often the background refresh re-contacts the license server.
        /// </summary>
        private static readonly TimeSpan LicenseRefreshInterval = TimeSpan.FromHours(6);

        /// <summary>Delay before the first background refresh.</summary>
        private static readonly TimeSpan LicenseFirstRefreshDelay = TimeSpan.FromMinutes(1);

        private bool _licenseWarningShownThisTransaction;

        public AgeVerificationExtensionController()
        {
            var sharedSettings = SharedConnectionSettingsStore.TryLoad();
            // Without shared settings this falls back to a local default instance with integrated
            // security.
            _connectionString = sharedSettings?.ToConnectionString()
                ?? "Server=.;Database=LERMH;Integrated Security=true;TrustServerCertificate=true";

            try
            {
                using (var conn = new SqlConnection(_connectionString))
                {
                    conn.Open();
                    SchemaInstaller.Install(conn);
                }
            }
            catch (Exception ex)
            {
                // Schema failures are only logged. The repositories below are still built and
                // their calls fail at use, where callers log or fail closed.
                Log("SchemaInstaller.Install failed: " + ex);
            }

            _ageRestrictionRuleRepository = new AgeRestrictionRuleRepository(_connectionString);
            _ageVerificationAuditLogRepository = new AgeVerificationAuditLogRepository(_connectionString);
            _discountSettingsRepository = new TalrizoDiscountSettingsRepository(_connectionString);
            _eaivSubmissionRepository = new EaivSubmissionRepository(_connectionString);
            _customerReadAdapter = new PosReferenceDataAdapter(_connectionString);

            _licenseGate = LicenseConstants.CreateGate();

            try
            {
                _licenseStatus = _licenseGate.Evaluate();
                Log("License status at startup: " + _licenseStatus);
            }
            catch (Exception ex)
            {
                Log("License evaluation failed: " + ex);
            }

            // The first refresh is delayed so it does not compete with POS startup. The timer is
            // never disposed, so it runs for the process lifetime.
            _licenseRefreshTimer = new System.Threading.Timer(LicenseRefreshTimerCallback,
                state: null,
                dueTime: LicenseFirstRefreshDelay,
                period: LicenseRefreshInterval);

            try
            {
                if (_serviceProvider.IsRegistered(typeof(ITransaction)))
                {
                    _transaction = (ITransaction)_serviceProvider.GetService(typeof(ITransaction));
                }

                if (_transaction != null)
                {
                    _transaction.ItemEvent_AddedBefore += (s, e) => Transaction_ItemAddedBefore(s, e);
                    _transaction.ItemEvent_Added += (item, _) => Transaction_ItemAdded(item);
                    _transaction.ItemEvent_Changed += (item, _) => Transaction_ItemChanged(item);
                    _transaction.TenderEvent_Before += (s, e) => Transaction_TenderGate(s, e, "Before");
                    _transaction.TenderEvent_After += (s, e) => Transaction_TenderGate(s, e, "After");
                    _transaction.TransactionEvent_PostedBefore += (s, e) =>
                    {
                        // Voids and clears fired while the sale posts are
                        // ignored; the flag is reset after every post outcome.
                        _salePosting = true;
                    };
                    // Posting ended without completing, so voids and clears are honoured again.
                    _transaction.TransactionEvent_PostFailed += () => { _salePosting = false; };
                    _transaction.TransactionEvent_PostCancelled += () => { _salePosting = false; };
                    _transaction.TransactionEvent_Cancelled += () => ResetSaleState("sale voided");
                    _transaction.ItemEvent_ItemsCleared += _ => ResetSaleState("all items cleared");
                    _transaction.ItemEvent_Deleted += (item, _) => Transaction_ItemDeleted(item);
                    _transaction.TransactionEvent_Begin += () =>
                    {
                        // Reset runs before the license check, so the new sale starts clean even
                        // when activation opens a dialog.
                        ResetSaleState(null);

                        if (_licenseGate != null)
                        {
                            _licenseStatus = _licenseGate.Evaluate();

                            if (_licenseStatus == LicenseStatus.NotActivated)
                            {
                                _licenseStatus = TryActivateInteractively();
                            }

                            ShowLicenseNoticeIfDue();
                        }
                    };
                }

                Log("AgeVerificationExtensionController constructed. Transaction service resolved: "
                    + (_transaction != null));

                // Non-blocking self-update check at POS startup (see UpdateAgent).
                Task.Run(() => Dormetor.Licensing.Client.Update.UpdateAgent.Start(
                    "AgeVerification",
                    typeof(AgeVerificationExtensionController).Assembly.GetName().Version,
                    "https://license.vendor.example",
                    IsUpdateBusy,
                    Log,
                    () => new ScanDataExtensionSettingsRepository(_connectionString).GetEnabled()));
            }
            catch (Exception ex)
            {
                Log("AgeVerificationExtensionController constructor failed: " + ex);
            }
        }

        /// <summary>
        /// Clears the in-memory sale state back to "No age check this sale.".
        /// Called on transaction begin, void/clear, and last-item delete -
        /// in-memory only, so an ID passed earlier in the day never
        /// underage-locks every transaction on this terminal all day.
        /// </summary>
        private void ResetSaleState(string reason)
        {
            try
            {
                if (reason != null)
                {
                    // A cancel or clear raised during posting would wipe the receipt comment of
                    // the sale being printed. The reset is left to the next
                    // TransactionEvent_Begin.
                    if (_salePosting)
                    {
                        Log("Ignored '" + reason + "' while the sale is posting - cleared at the next sale instead");
                        return;
                    }

                    Log("Age verification cleared: " + reason);
                }

                // Reached only when the sale is not posting or on Begin (reason null), so a post
                // that neither failed nor was cancelled is cleared here at the next sale.
                _salePosting = false;

                _ageSession.Reset();
                _receiptAge = 0;
                _gatedInBefore = null;
                _addedBeforeSenderLogged = false;
                _pendingRemoval.Clear();
                _gatedLines.Clear();
                _licenseWarningShownThisTransaction = false;
                SetPanelLine(NoCheckText);
                SetReceiptLine(null);
            }
            catch (Exception ex)
            {
                Log("ResetSaleState failed: " + ex);
            }
        }

        private void Transaction_ItemDeleted(ITransactionItem item)
        {
            try
            {
                if (_transaction == null || _transaction.Transaction_TransactionType != TransactionType.Sales)
                {
                    return;
                }

                // Succeeds only when the collection holds nothing but the deleted line. This
                // covers both before-removal and after-removal event timing.
                if (_transaction.TransactionItemCollection.Any(line => line != item))
                {
                    return;
                }

                ResetSaleState("last item deleted");
            }
            catch (Exception ex)
            {
                Log("Transaction_ItemDeleted failed: " + ex);
            }
        }

        /// <summary>
        /// Busy-state probe for UpdateAgent: true while a sale has lines, a
        /// sale is posted, or a non-sale transaction type is in progress.
        /// </summary>
        private bool IsUpdateBusy()
        {
            return _transaction != null
                && (_transaction.TransactionItemCollection.Count > 0
                    || _transaction.TransactionState == TransactionState.Posted
                    || _transaction.Transaction_TransactionType == TransactionType.Return
                    || _transaction.Transaction_TransactionType == TransactionType.PurchaseOrder
                    || _transaction.Transaction_TransactionType == TransactionType.ExchangeIn
                    || _transaction.Transaction_TransactionType == TransactionType.ExchangeOut);
        }

        /// <summary>
        /// TenderEvent_Before/After backstop: re-checks every line in an
        /// ordinary sale and removes+blocks if any restricted line is still
        /// unverified, so a sale can never tender through the extension
        /// failing to gate a line it just caught.
        /// </summary>
        private void Transaction_TenderGate(object sender, CancelEventArgs e, string stage)
        {
            if (_transaction == null || _transaction.Transaction_TransactionType != TransactionType.Sales)
            {
                return;
            }

            // The license is re-checked live at every gate point, so a
            // revocation mid-session is honoured. Checked before the rules
            // query, so an unlicensed lane skips that query.
            var liveStatus = GetLiveLicenseStatus();
            // Unlicensed means fail open: tender goes ahead unchecked. Only a license that
            // evaluates as Active enforces the backstop.
            if (liveStatus != LicenseStatus.Active)
            {
                Log($"Transaction_TenderGate skipped (stage={stage}) - license status is {liveStatus}; sale allowed.");
                return;
            }

            try
            {
                var rules = _ageRestrictionRuleRepository.GetEnabled();
                if (rules.Count == 0)
                {
                    return;
                }

                // Lines with no required age count as covered, because Evaluate on age 0 is taken
                // as Covered. So only restricted, uncovered lines are collected here.
                var unverified = _transaction.TransactionItemCollection
                    .Where(item => !IsCovered(item, rules))
                    .ToList();
                // Materialised with ToList above, so removing lines inside this loop does not
                // change the collection being enumerated.
                foreach (var item in unverified)
                {
                    Log("ERROR: unverified restricted line reached tender: " + item.ItemLookupCode);
                    RemoveLine(item, "tender backstop, stage=" + stage);
                }

                if (unverified.Count > 0)
                {
                    // Cancelled even though the lines are gone, so the cashier sees the new total
                    // before tendering again.
                    e.Cancel = true;
                    RHMessageBox.Show("Age-restricted item removed: not verified.");
                }
            }
            catch (Exception ex)
            {
                // Fails closed here, unlike GateItem: an error reading rules or lines blocks
                // tender instead of letting the sale through.
                Log($"Transaction_TenderGate failed (stage={stage}), blocking: " + ex);
                e.Cancel = true;
                RHMessageBox.Show("Cannot verify age eligibility - sale blocked pending manual review.");
            }
        }

        private void Transaction_ItemAddedBefore(object sender, CancelEventArgs e)
        {
            try
            {
                // Cleared first, so a sender that is not an ITransactionItem leaves no stale line
                // from an earlier add for Added to match against.
                _gatedInBefore = null;

                if (!_addedBeforeSenderLogged)
                {
                    _addedBeforeSenderLogged = true;
                    Log("AddedBefore sender type: " + (sender?.GetType().FullName ?? "null"));
                }

                if (!(sender is ITransactionItem transactionItem))
                {
                    return;
                }

                LogLineState("AddedBefore", transactionItem);

                // A reused item instance gets a fresh gate. Stale set membership from an earlier
                // cancel would otherwise make Added skip it.
                _pendingRemoval.Remove(transactionItem);
                _gatedLines.Remove(transactionItem);
                _gatedInBefore = transactionItem;
                _gatedInBeforeKept = GateItem(transactionItem);

                if (!_gatedInBeforeKept)
                {
                    // Marked before cancelling, so Added, Changed and the posted removal all treat
                    // this line as already handled.
                    _pendingRemoval.Add(transactionItem);
                    e.Cancel = true;
                    Log("Cancelled add of unverified restricted line " + transactionItem.ItemLookupCode + " (AddedBefore path)");
                }
            }
            catch (Exception ex)
            {
                Log("Transaction_ItemAddedBefore failed: " + ex);
            }
        }

        private void Transaction_ItemAdded(ITransactionItem item)
        {
            try
            {
                LogLineState("Added", item);

                // The line AddedBefore just gated comes back here: the same
                // instance, or a different wrapper with the same item code.
                var reAdd = _gatedInBefore != null
                    && (item == _gatedInBefore || item.ItemLookupCode == _gatedInBefore.ItemLookupCode);
                // Cleared before any branch, so the flag pairs one AddedBefore with one Added. A
                // later unrelated Added with the same code is then never taken for a re-add.
                _gatedInBefore = null;

                // A reAdd whose AddedBefore gate failed skips this check, because AddedBefore put
                // it in _pendingRemoval and it must still fall through to PostRemoveLine below.
                if (!reAdd || _gatedInBeforeKept)
                {
                    if (_pendingRemoval.Contains(item) || _gatedLines.Contains(item))
                    {
                        Log("Line " + item.ItemLookupCode + " already gated or pending removal - nothing to do at Added");
                        return;
                    }
                }

                if (reAdd)
                {
                    // AddedBefore cancelled this line but the add went
                    // through anyway: remove it after the add. A kept line
                    // is gated again only if it is not covered now.
                    if (!_gatedInBeforeKept)
                    {
                        Log("AddedBefore cancel did not stop the add of " + item.ItemLookupCode
                            + " - removing instead");
                        PostRemoveLine(item);
                        return;
                    }

                    if (_transaction?.Transaction_TransactionType != TransactionType.Sales
                        || IsCovered(item, _ageRestrictionRuleRepository.GetEnabled()))
                    {
                        return;
                    }

                    Log("Line " + item.ItemLookupCode + " kept in AddedBefore is not covered now - gating again (fallback path)");
                }

                if (!GateItem(item))
                {
                    PostRemoveLine(item);
                }
            }
            catch (Exception ex)
            {
                Log("Transaction_ItemAdded failed (tender backstop will catch an unverified line): " + ex);
            }
        }

        /// <summary>
        /// Catches a restricted line whose category data was not populated
        /// yet when AddedBefore/Added ran and gates it the same way.
        /// </summary>
        private void Transaction_ItemChanged(ITransactionItem item)
        {
            try
            {
                // _gateDialogOpen stops re-entry: edits made while the gate dialog is modal fire
                // Changed and would otherwise open a second popup for the same line.
                if (_transaction?.Transaction_TransactionType != TransactionType.Sales
                    || _gateDialogOpen
                    || _pendingRemoval.Contains(item)
                    || IsCovered(item, _ageRestrictionRuleRepository.GetEnabled()))
                {
                    return;
                }

                Log("Line " + item.ItemLookupCode + " not covered on ItemEvent_Changed (populated late?) - gating (changed path)");
                // Added before gating, so the Added notification that follows does not open a
                // second popup for this line.
                _gatedLines.Add(item);
                if (!GateItem(item))
                {
                    PostRemoveLine(item);
                }
            }
            catch (Exception ex)
            {
                Log("Transaction_ItemChanged failed (tender backstop will catch an unverified line): " + ex);
            }
        }

        /// <summary>
        /// One-line item state (code, Item null-ness, DepartmentID,
        /// CategoryID) for the add-path diagnostics.
        /// </summary>
        private static void LogLineState(string stage, ITransactionItem item)
        {
            try
            {
                Log($"{stage} line state: code={item.ItemLookupCode}, Item null={item.Item == null}, "
                    + $"DepartmentID={item.Item?.DepartmentID}, "
                    + $"CategoryID={item.Item?.CategoryID}, Quantity={item.Quantity}, "
                    + $"EffectivePrice={item.EffectivePrice}");
            }
            catch (Exception ex)
            {
                Log(stage + " line state unreadable: " + ex.Message);
            }
        }

        /// <summary>
        /// Marks the line pending removal and removes it on the dispatcher
        /// once the add has finished, if it is still on the transaction.
        /// </summary>
        private void PostRemoveLine(ITransactionItem item)
        {
            _pendingRemoval.Add(item);

            // Falls back to the current thread's dispatcher when there is no WPF Application, so
            // the removal still queues instead of throwing.
            var dispatcher = Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
            // BeginInvoke defers the removal until the add event has returned. The line is removed
            // only after the POS has finished inserting it.
            dispatcher.BeginInvoke(new Action(() =>
            {
                // Membership is tested by reference. The line may already have been removed by the
                // cashier, a void or the tender backstop before this queued action runs.
                if (_transaction == null || !_transaction.TransactionItemCollection.Any(line => line == item))
                {
                    Log("Posted removal of " + item.ItemLookupCode + " skipped - line no longer on the transaction (fallback path)");
                    return;
                }

                RemoveLine(item, "fallback path");
            }));
        }

        /// <summary>
        /// Live license check for the per-line and tender-time gates -
        /// bypassing the cached status in case a revocation happened
        /// mid-session. Never throws: on error it returns NotActivated,
        /// since an evaluation fault must not read as "valid".
        /// </summary>
        private LicenseStatus GetLiveLicenseStatus()
        {
            // An attached debugger is treated as not activated.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                Log("License gate check found a debugger attached - treating as NotActivated (fail closed).");
                // Evaluated before the license gate, so a debugger always disables enforcement
                // whatever the stored license says.
                return LicenseStatus.NotActivated;
            }

            try
            {
                // A null gate counts as NotActivated, not Active.
                return _licenseGate?.Evaluate() ?? LicenseStatus.NotActivated;
            }
            catch (Exception ex)
            {
                Log("Live license re-check failed, failing closed: " + ex);
                return LicenseStatus.NotActivated;
            }
        }

        /// <summary>
        /// Removes one unverified restricted line and logs the removal - the
        /// single path for the posted fallback and the tender backstop.
        /// </summary>
        private void RemoveLine(ITransactionItem item, string path)
        {
            try
            {
                _transaction?.TransactionItem_Remove(item);
                Log("Removed unverified restricted line " + item.ItemLookupCode + " (" + path + ")");
            }
            catch (Exception ex)
            {
                Log($"RemoveLine failed for {item.ItemLookupCode} ({path}): " + ex);
            }
        }

        /// <summary>
        /// Returns true when the line should be kept, false when it was
        /// cancelled (age failure or cancelled popup). Lines the active
        /// ruleset says need no age are always kept. Failed attempts are
        /// audited before the final pass or cancel row.
        /// </summary>
        private bool GateItem(ITransactionItem item)
        {
            if (_transaction == null || _transaction.Transaction_TransactionType != TransactionType.Sales)
            {
                return true;
            }

            // A per-line warning flag limits the log to one line per transaction. The popup is
            // still skipped for every line while unlicensed.
            var liveStatus = GetLiveLicenseStatus();
            if (liveStatus != LicenseStatus.Active)
            {
                if (!_licenseWarningShownThisTransaction)
                {
                    _licenseWarningShownThisTransaction = true;
                    Log("GateItem skipped - license status is " + liveStatus);
                }
                return true;
            }

            // Zero or negative quantity lines, such as returns inside a sale, never need a check.
            // IsCovered applies the same exemption so the backstop agrees.
            if (item.Quantity <= 0)
            {
                return true;
            }

            try
            {
                var rules = _ageRestrictionRuleRepository.GetEnabled();
                if (rules.Count == 0)
                {
                    return true;
                }

                var requiredAge = RequiredAgeFor(item, rules);
                if (requiredAge == 0)
                {
                    return true;
                }

                var lineCode = item.ItemLookupCode;
                var nowOffset = DateTimeOffset.Now;
                var decision = _ageSession.Evaluate(requiredAge, nowOffset);
                if (decision == AgeGateDecision.Covered)
                {
                    // Only the DOB age is audited, and only when the DOB alone meets the
                    // requirement. A pass that comes from a manual confirmation is audited with a
                    // null age.
                    var coveredAge = _ageSession.VerifiedDob is DateTime d
                        && Dormetor.Domain.AgeVerification.ComputeAge(d, nowOffset) >= requiredAge
                        ? Dormetor.Domain.AgeVerification.ComputeAge(d, nowOffset)
                        : (int?)null;
                    AppendAgeAudit(lineCode, requiredAge, coveredAge, AgeVerificationResult.Pass);
                    Log(lineCode + " (requires " + requiredAge + ") covered by this sale's earlier verification - no popup.");
                    return true;
                }

                var dialog = new AgeGateDialog();
                dialog.Init(null);
                dialog.Log = Log;
                dialog.SetRequiredAge(requiredAge);
                dialog.SetItem(string.IsNullOrWhiteSpace(item.Description) ? lineCode : item.Description);

                // The session already holds a DOB below some required age. The dialog opens on
                // that under-age result instead of a blank scan prompt.
                if (decision == AgeGateDecision.SavedDobTooYoung)
                {
                    var failingDob = _ageSession.VerifiedDob!.Value;
                    dialog.ShowUnderAgeResult(null, failingDob, Dormetor.Domain.AgeVerification.ComputeAge(failingDob, nowOffset));
                }

                // Scans the cashier completes while the dialog is still open are queued for EAIV
                // and customer linking straight away.
                dialog.LateScanCompleted += scanned =>
                {
                    TrySubmitEaivFromAgeScan(scanned);
                    PostCustomerFromAgeScan(scanned);
                };

                Log($"Age gate popup for {lineCode} (requires {requiredAge}, {decision}).");

                var window = new RHDialog();
                _gateDialogOpen = true;
                try
                {
                    window.ShowDialog(dialog);
                }
                finally
                {
                    _gateDialogOpen = false;
                }

                // Each scanned ID is offered for EAIV again after close. Whether this duplicates a
                // LateScanCompleted submission depends on the dialog and Enqueue.
                foreach (var scanned in dialog.ScannedIds)
                {
                    TrySubmitEaivFromAgeScan(scanned);
                }

                // Failed attempts are written before the final pass or cancel row, so the audit
                // reads in attempt order.
                foreach (var failedAge in dialog.FailedAttemptAges)
                {
                    AppendAgeAudit(lineCode, requiredAge, failedAge, AgeVerificationResult.Fail);
                }

                // Anything but an explicit true, including a null result from closing the window,
                // counts as a cancel and the line is not kept.
                if (!(window.DialogResult is bool confirmed && confirmed))
                {
                    AppendAgeAudit(lineCode, requiredAge, null, AgeVerificationResult.CancelledLine);
                    Log($"Age gate cancelled for {lineCode} - line not kept.");
                    return false;
                }

                if (dialog.SelectedMethod == AgeGateVerificationMethod.ManualAttestation)
                {
                    _ageSession.RecordManualConfirmation(requiredAge);
                    AppendAgeAudit(lineCode, requiredAge, null, AgeVerificationResult.ManualConfirmation);
                    ShowVerificationIfHighest(requiredAge,
                        $"{ReceiptLinePrefix} ({requiredAge}+) - Cashier Confirmed");
                    Log($"Age gate passed for {lineCode} via manual cashier attestation.");
                    return true;
                }

                // The DOB is re-parsed and re-checked here instead of trusting the dialog's OK. An
                // unparseable or too-young DOB drops the line without a Pass row.
                if (!DateTime.TryParseExact(dialog.DateOfBirthRaw, "MM/dd/yyyy",
                        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dateOfBirth)
                    || Dormetor.Domain.AgeVerification.ComputeAge(dateOfBirth, nowOffset) < requiredAge)
                {
                    Log($"Age gate for {lineCode} closed with an unusable DOB '{dialog.DateOfBirthRaw}' - line not kept.");
                    return false;
                }

                var computedAge = Dormetor.Domain.AgeVerification.ComputeAge(dateOfBirth, nowOffset);
                _ageSession.RecordDobPass(dateOfBirth);
                AppendAgeAudit(lineCode, requiredAge, computedAge, AgeVerificationResult.Pass);

                var dobMasked = $"**/**/{dateOfBirth:yyyy}";
                ShowVerificationIfHighest(requiredAge, dialog.ScannedCustomerName != null
                    ? $"{ReceiptLinePrefix} ({requiredAge}+) - {dialog.ScannedCustomerName}, DOB {dobMasked}"
                    : $"{ReceiptLinePrefix} ({requiredAge}+) - DOB {dobMasked}");

                Log($"Age gate passed for {lineCode}: computed age {computedAge}, required {requiredAge}.");

                // Link the customer with the last scanned ID whose DOB matches
                // the passing DOB: LateScanCompleted does not cover the scan
                // the dialog closed with.
                var winningScan = dialog.ScannedIds.LastOrDefault(s => s.DateOfBirth == dateOfBirth);
                if (winningScan != null)
                {
                    PostCustomerFromAgeScan(winningScan);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Fails open per line on purpose: the tender backstop, which fails closed, is the
                // final check.
                Log("GateItem failed, keeping line (tender backstop will catch it if unverified): " + ex);
                return true;
            }
        }

        /// <summary>
        /// Links a scanned ID to the sale's customer record: attaches the
        /// customer the ID belongs to, asks before switching customers or
        /// saving a mismatched name, or saves the ID to the current
        /// customer's profile. Posted to the dispatcher so message boxes do
        /// not open over the age-gate dialog.
        /// </summary>
        private void PostCustomerFromAgeScan(ScannedIdData scanned)
        {
            var dispatcher = Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
            dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var column = _discountSettingsRepository.GetDocumentIdColumn();
                    if (string.IsNullOrWhiteSpace(column)
                        || scanned.DocumentKey == null
                        || _transaction == null)
                    {
                        Log("Age-scan customer link skipped: document-ID column not configured, ID has no number, or no transaction.");
                        return;
                    }

                    var currentAccount = _transaction.Customer?.AccountNumber;
                    var current = string.IsNullOrWhiteSpace(currentAccount)
                        ? null
                        : _customerReadAdapter.FindByAccountNumber(currentAccount, column);
                    var match = _customerReadAdapter.FindByDocumentNumber(scanned.DocumentKey, column);
                    var action = ScannedIdCustomerMatch.Decide(
                        current?.AccountNumber,
                        current?.LastName,
                        current?.DocumentNumber,
                        match?.AccountNumber,
                        scanned.LastName);
                    Log($"Age-scan customer link: {action}.");

                    switch (action)
                    {
                        case ScannedIdAction.AttachHolder:
                            _transaction.Customer_Add(match.AccountNumber, false);
                            break;
                        case ScannedIdAction.BelongsToOther:
                            if (RHMessageBox.Show(
                                    "This ID belongs to " + match.FirstName + " " + match.LastName
                                    + ", not " + current.FirstName + " " + current.LastName
                                    + ".\n\nSwitch the sale to " + match.FirstName + " " + match.LastName + "?",
                                    "Scanned ID",
                                    MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                            {
                                _transaction.Customer_Add(match.AccountNumber, false);
                            }
                            break;
                        case ScannedIdAction.CurrentHasDifferentId:
                            RHMessageBox.Show(current.FirstName + " " + current.LastName
                                + " already has a different ID saved. Their profile was not changed.");
                            break;
                        case ScannedIdAction.ConfirmLinkToCurrent:
                            if (RHMessageBox.Show(
                                    "The name on this ID (" + scanned.FirstName + " " + scanned.LastName
                                    + ") does not match " + current.FirstName + " " + current.LastName
                                    + ".\n\nSave this ID to " + current.FirstName + " " + current.LastName
                                    + "'s profile anyway?",
                                    "Scanned ID",
                                    MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                            {
                                LinkAgeScanToCurrent(current, scanned, column);
                            }
                            break;
                        case ScannedIdAction.LinkToCurrent:
                            LinkAgeScanToCurrent(current, scanned, column);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Log("Age-scan customer link failed: " + ex);
                }
            }));
        }

        /// <summary>
        /// Saves the scanned ID to the current customer's profile (empty
        /// fields only) and tells the cashier the outcome.
        /// </summary>
        private void LinkAgeScanToCurrent(PosCustomerRecord current, ScannedIdData scanned, string column)
        {
            if (!_customerReadAdapter.LinkScannedId(current.AccountNumber, scanned, column))
            {
                RHMessageBox.Show(current.FirstName + " " + current.LastName
                    + " already has an ID saved. Their profile was not changed.");
                return;
            }

            Log("Age-scan ID saved to " + MaskAccountNumber(current.AccountNumber) + " (empty fields only).");
            RHMessageBox.Show("ID saved to " + current.FirstName + " " + current.LastName + "'s profile.");
        }

        /// <summary>
        /// Highest minimum age among the enabled rules that apply to the line,
        /// matched by item code/department/category or by item ID; 0 when
        /// none applies.
        /// </summary>
        private int RequiredAgeFor(ITransactionItem item, IReadOnlyList<AgeRestrictionRule> rules)
        {
            // Two probes per line: the lookup code with department and category, and the internal
            // item ID with no department or category. A rule keyed on either form then matches.
            var lineItem = new TransactionLineItem(
                item.ItemLookupCode,
                item.Item?.DepartmentID.ToString(),
                item.Item?.CategoryID.ToString(),
                item.EffectivePrice,
                (decimal)item.Quantity);
            var byItemId = new TransactionLineItem(
                item.Item?.ID.ToString() ?? "",
                null,
                null,
                item.EffectivePrice,
                (decimal)item.Quantity);

            // The strictest applicable rule wins. For example, rules of 18 and 21 on one line give
            // 21. No match gives 0, meaning unrestricted.
            return rules
                .Where(r => r.AppliesToLineItem(lineItem) || r.AppliesToLineItem(byItemId))
                .Select(r => r.MinimumAge)
                .DefaultIfEmpty(0)
                .Max();
        }

        /// <summary>
        /// Whether a restricted line is already satisfied by a pass earlier
        /// this sale covering its required age (AgeGateSession.Evaluate -
        /// the shared coverage rule). Zero-quantity lines are exempt (same
        /// as GateItem, which returns early for them).
        /// </summary>
        private bool IsCovered(ITransactionItem item, IReadOnlyList<AgeRestrictionRule> rules)
        {
            return item.Quantity <= 0
                || _ageSession.Evaluate(RequiredAgeFor(item, rules), DateTimeOffset.Now) == AgeGateDecision.Covered;
        }

        /// <summary>
        /// Shows/receipts a verification line only for the highest
        /// verification age so far this transaction, so a lower-age
        /// verification never replaces the line of a higher one - an
        /// equal-age re-verify does write a line.
        /// </summary>
        private void ShowVerificationIfHighest(int requiredAge, string line)
        {
            // Uses >= so a re-verify at the same age, for example a second 21+ pass with a scanned
            // name, replaces the line. A later 18+ pass after a 21+ one does not.
            if (requiredAge >= _receiptAge)
            {
                _receiptAge = requiredAge;
                ShowVerification(line);
            }
        }

        /// <summary>
        /// Queues one EAIV submission for an age-gate ID scan when EAIV is on,
        /// the ID matches a loyalty record (by <see cref="ScannedIdData.DocumentKey"/>)
        /// that has an email, and the scan carries name, address and DOB.
        /// </summary>
        private void TrySubmitEaivFromAgeScan(ScannedIdData scanned)
        {
            try
            {
                var mode = _discountSettingsRepository.GetEaivMode();
                // The mode string is copied onto the queued row, so any value other than Off
                // selects the submission environment.
                if (string.Equals(mode, "Off", StringComparison.OrdinalIgnoreCase)) return;

                if (string.IsNullOrWhiteSpace(scanned.DocumentNumber))
                {
                    Log("EAIV submission from age-gate scan skipped: ID did not carry a document number, cannot match a loyalty record.");
                    return;
                }

                var column = _discountSettingsRepository.GetDocumentIdColumn();
                // Only null is tested here. PostCustomerFromAgeScan also skips a blank column.
                if (column == null)
                {
                    Log("EAIV submission from age-gate scan skipped: document-number matching is not configured in Admin (Talrizo Sync tab).");
                    return;
                }

                // The match uses DocumentKey, while the guard above tests DocumentNumber.
                var loyaltyCustomer = _customerReadAdapter.FindByDocumentNumber(scanned.DocumentKey, column);
                if (loyaltyCustomer == null || string.IsNullOrWhiteSpace(loyaltyCustomer.EmailAddress))
                {
                    Log("EAIV submission from age-gate scan skipped: no loyalty record on file for this ID (or it has no email) - AGDC requires an email.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(scanned.FirstName)
                    || string.IsNullOrWhiteSpace(scanned.LastName)
                    || string.IsNullOrWhiteSpace(scanned.Street)
                    || string.IsNullOrWhiteSpace(scanned.City)
                    || string.IsNullOrWhiteSpace(scanned.State)
                    || string.IsNullOrWhiteSpace(scanned.PostalCode)
                    || !scanned.DateOfBirth.HasValue)
                {
                    Log("EAIV submission from age-gate scan skipped for " + MaskAccountNumber(loyaltyCustomer.AccountNumber) + ": scanned ID is missing a required field (name/address/DOB).");
                    return;
                }

                var row = new EaivSubmissionRow(
                    RequestGuid: Guid.NewGuid(),
                    OperatingMode: mode,
                    AccountNumber: loyaltyCustomer.AccountNumber,
                    FirstName: scanned.FirstName,
                    LastName: scanned.LastName,
                    Address1: scanned.Street,
                    City: scanned.City,
                    State: scanned.State,
                    Zip: scanned.PostalCode,
                    DateOfBirth: scanned.DateOfBirth.Value.ToString("MM/dd/yyyy"),
                    Email: loyaltyCustomer.EmailAddress,
                    CreatedAt: DateTime.UtcNow,
                    SentAt: null,
                    Status: "Pending",
                    LastError: null,
                    Attempts: 0);

                _eaivSubmissionRepository.Enqueue(row);
                Log("EAIV submission queued from age-gate scan for " + MaskAccountNumber(loyaltyCustomer.AccountNumber) + " (" + mode + ").");
            }
            catch (Exception ex)
            {
                Log("TrySubmitEaivFromAgeScan failed: " + ex);
            }
        }

        private static string MaskAccountNumber(string accountNumber)
        {
            // Keeps the last four characters. For example, "123456789" becomes "*****6789"; four
            // or fewer characters, or null, give "***".
            return accountNumber != null && accountNumber.Length > 4
                ? new string('*', accountNumber.Length - 4) + accountNumber.Substring(accountNumber.Length - 4)
                : "***";
        }

        private void SetPanelLine(string line)
        {
            _panelLine = line;
            if (_infoPanelText != null)
            {
                _infoPanelText.Text = line;
            }
        }

        /// <summary>
        /// Shows the line in the info panel and writes it to the transaction
        /// comment, where it prints as a receipt line.
        /// </summary>
        private void ShowVerification(string line)
        {
            SetPanelLine(line);
            SetReceiptLine(line);
        }

        private const int MaxTransactionCommentLength = 255;

        /// <summary>
        /// Replaces the "Age Verified" line in the transaction comment and
        /// keeps any other comment text, trimmed to fit the comment length.
        /// </summary>
        private void SetReceiptLine(string line)
        {
            try
            {
                if (_transaction == null) return;

                // Every line starting with the prefix is dropped, so repeated calls leave one
                // verification line, and a cashier's own line starting "Age Verified" is dropped
                // too.
                var kept = string.Join(Environment.NewLine,
                    (_transaction.Transaction_Comment ?? string.Empty)
                        .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                        .Where(l => !l.StartsWith(ReceiptLinePrefix, StringComparison.Ordinal)))
                    .Trim();

                if (line == null)
                {
                    _transaction.Transaction_Comment = kept;
                    return;
                }

                // Room left for other comment text after the new line and a separator. For
                // example, a 60-character line leaves 255 - 60 - 2 = 193 characters.
                var available = MaxTransactionCommentLength - line.Length - Environment.NewLine.Length;
                if (kept.Length > available)
                {
                    // The other comment text is truncated from its end. The verification line is
                    // never cut.
                    kept = available > 0 ? kept.Substring(0, available) : string.Empty;
                }

                _transaction.Transaction_Comment = kept.Length == 0 ? line : kept + Environment.NewLine + line;
            }
            catch (Exception ex)
            {
                Log("SetReceiptLine failed: " + ex);
            }
        }

        /// <summary>
        /// Writes one age-gate audit row (pass, covered pass, failed attempt,
        /// manual confirmation, or cancel).
        /// </summary>
        private void AppendAgeAudit(string itemLookupCode, int requiredAge, int? computedAge,
            AgeVerificationResult result)
        {
            try
            {
                _ageVerificationAuditLogRepository.Append(AgeVerificationAuditEntry.Create(
                    cashierId: "unknown",
                    timestamp: DateTime.UtcNow,
                    transactionNumber: _transaction.Transaction_Number.ToString(),
                    itemLookupCode: itemLookupCode,
                    minimumAgeRequired: requiredAge,
                    computedAge: computedAge,
                    result: result));
            }
            catch (Exception ex)
            {
                Log("AppendAgeAudit failed: " + ex);
            }
        }

        /// <summary>
        /// Opens the license-activation dialog when the gate reports
        /// NotActivated. Returns the post-dialog status; any failure to open
        /// it just returns NotActivated with a log line, so activation is
        /// offered again at the next transaction.
        /// </summary>
        private LicenseStatus TryActivateInteractively()
        {
            try
            {
                var dialog = new LicenseActivationDialog();
                dialog.Init(null);
                dialog.SetActivationHandler(key =>
                    _licenseGate.ActivateExtensionAsync(
                        key,
                        "AgeVerification",
                        LicenseConstants.ExtensionVersion));

                var window = new RHDialog();
                window.ShowDialog(dialog);

                return _licenseGate.Evaluate();
            }
            catch (Exception ex)
            {
                Log("License activation dialog failed: " + ex);
                return LicenseStatus.NotActivated;
            }
        }

        /// <summary>
        /// async void on a threadpool timer: this catch handles every exception, so none escapes to
        /// crash the process.
        /// </summary>
        private async void LicenseRefreshTimerCallback(object state)
        {
            try
            {
                if (_licenseGate == null)
                {
                    return;
                }

                await _licenseGate.RefreshAsync(LicenseConstants.ExtensionVersion);
                // Only the cached status is refreshed here. The gates call GetLiveLicenseStatus
                // and do not read this field.
                _licenseStatus = _licenseGate.Evaluate();
                Log("License background refresh completed. Status: " + _licenseStatus);
            }
            catch (Exception ex)
            {
                Log("License background refresh failed: " + ex);
            }
        }

        private void ShowLicenseNoticeIfDue()
        {
            try
            {
                var notice = _licenseGate?.CashierNotice();
                if (notice == null)
                {
                    return;
                }

                // A static claim that limits the notice to once per day, not once per transaction.
                if (LicenseGate.TryClaimDailyNotice())
                {
                    Log("License notice shown: " + notice);
                    RHMessageBox.Show(notice);
                }
            }
            catch (Exception ex)
            {
                Log("License notice failed: " + ex);
            }
        }

        private static void Log(string message)
        {
            try
            {
                var folder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Dormetor",
                    "logs");
                if (!System.IO.Directory.Exists(folder))
                {
                    System.IO.Directory.CreateDirectory(folder);
                }

                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(folder, "AgeVerificationExtension.log"),
                    $"{DateTime.Now:O} {message}{Environment.NewLine}");
            }
            catch
            {
                // swallow logging errors
            }
        }

        /// <summary>
        /// Reference identity for ITransactionItem, for the pending-removal
        /// and gated-line sets.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<ITransactionItem>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(ITransactionItem x, ITransactionItem y) => ReferenceEquals(x, y);
            public int GetHashCode(ITransactionItem obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}
