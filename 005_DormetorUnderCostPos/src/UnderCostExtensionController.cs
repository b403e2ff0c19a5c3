/*
 * Hooks under-cost protection into the live POS transaction. Item add and change events warn the
 * cashier when a line's effective price is below the stored cost. Tender begin gives an advisory
 * notice, and the cancelable tender Before/After events run a hard gate that cancels tender unless
 * each failing line gets an audited override. Every one of these checks first asks LicenseGate for
 * a live status, and only Active enables the under-cost logic. A timer refreshes the license in
 * the background, each new transaction resets the per-transaction guards and may prompt for
 * activation, and an update agent starts from the constructor.
 */
using RetailHero.POS.Contracts;
using RetailHero.POS.Core.BaseDialogs;
using RetailHero.POS.Core.Shared.Contracts.Extensions;
using RetailHero.POS.Core.Shared.Contracts.Models;
using RetailHero.POS.Core.Shared.Enumerations;
using RetailHero.POS.Core.Shared.MetaData;
using RetailHero.POS.Core.Shared.Services;
using RetailHero.POS.Models.Transaction;
using RetailHero.POS.Resources;
using Dormetor.Data;
using Dormetor.Data.Pos;
using Dormetor.Data.ScanData;
using Dormetor.Domain;
using Dormetor.Domain.Ports;
using Dormetor.Licensing;
using Dormetor.Licensing.Client;
using Dormetor.Licensing.Client.Update;
using Dormetor.UnderCost.Pos.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Dormetor.UnderCost.Pos
{
    /// <summary>
    /// Exported through MEF as ICustomExtension so the POS composition host can discover it; the
    /// metadata identifies the extension to that host.
    /// </summary>
    [Export(typeof(ICustomExtension))]
    [ExtensionMetadata(
        name: "DormetorUnderCostExtension",
        description: "Under-cost sale protection: real-time warning, tender-time gate, manager override, audit log",
        publisher: "Dormetor",
        extensionId: "8818D88E-1595-42AF-B5BA-5258968F595F",
        major: 1, minor: 0, revision: 0)]
    public sealed class UnderCostExtensionController : ICustomExtension
    {
        /// <summary>
        /// Resolved once in the constructor; when the service isn't registered it stays null, no
        /// event handlers are attached and the extension never reacts to sales.
        /// </summary>
        private ITransaction _transaction;
        private readonly string _connectionString;
        private readonly IPosItemReadAdapter _itemAdapter;
        private readonly IPosCashierRoleReadAdapter _cashierRoleAdapter;
        private readonly IUnderCostRuleRepository _underCostRuleRepository;
        private readonly IUnderCostAuditLogRepository _underCostAuditLogRepository;
        private readonly ServiceProvider _serviceProvider = ServiceProvider.Instance;
        /// <summary>
        /// Shared by the advisory and the hard tender checks, so both judge a line through the same
        /// validation.
        /// </summary>
        private readonly UnderCostProtectionPipeline _underCostPipeline = new UnderCostProtectionPipeline();
        // Items already warned about in the current transaction, so repeated Added/Changed
        // events don't re-prompt the cashier for the same item.
        private readonly HashSet<ITransactionItem> _warnedItemsThisTransaction = new HashSet<ITransactionItem>();

        // Per-transaction guards, reset when a new transaction begins.
        private bool _gateEvaluatedThisTransaction;
        /// <summary>
        /// Limits the "blocked" log entry in CheckUnderCost to one per transaction.
        /// </summary>
        private bool _licenseWarningShownThisTransaction;

        // ---------------------------------------------------------------------
        // Licensing (Dormetor.Licensing.Client.LicenseGate). Checked live at every POS-side
        // entry point - see GetLiveLicenseStatus.
        private LicenseGate _licenseGate;
        /// <summary>
        /// Held in a field so the timer stays referenced for as long as the controller lives.
        /// </summary>
        private System.Threading.Timer _licenseRefreshTimer;
        private static readonly TimeSpan LicenseRefreshInterval = TimeSpan.FromHours(6);
        /// <summary>
        /// First refresh one minute after construction, then every six hours.
        /// </summary>
        private static readonly TimeSpan LicenseFirstRefreshDelay = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Cached status, written at startup, at each transaction begin and by the timer; the
        /// enforcement paths re-evaluate live instead of trusting it.
        /// </summary>
        private LicenseStatus _licenseStatus = LicenseStatus.NotActivated;

        public UnderCostExtensionController()
        {
            // The built-in fallback connection string is used whenever no shared settings load or
            // they produce no connection string.
            _connectionString = SharedConnectionSettingsStore.TryLoad()?.ToConnectionString()
                ?? "Server=.;Database=LERMH;Integrated Security=true;TrustServerCertificate=true";

            // Schema installation runs before any repository is built; a failure is only logged,
            // so the extension still loads and later database calls fail inside their own
            // handlers.
            try
            {
                using (var connection = new Microsoft.Data.SqlClient.SqlConnection(_connectionString))
                {
                    connection.Open();
                    SchemaInstaller.Install(connection);
                }
            }
            catch (Exception ex)
            {
                Log("SchemaInstaller.Install failed: " + ex);
            }

            // One adapter instance serves both the item price lookups and the cashier role
            // lookups.
            var posAdapter = new PosReferenceDataAdapter(_connectionString);
            _itemAdapter = posAdapter;
            _cashierRoleAdapter = posAdapter;

            _underCostRuleRepository = new UnderCostRuleRepository(_connectionString);
            _underCostAuditLogRepository = new UnderCostAuditLogRepository(_connectionString);

            _licenseGate = LicenseConstants.CreateGate();
            // Only the startup Evaluate is guarded here; if it throws, _licenseStatus keeps its
            // NotActivated default.
            try
            {
                _licenseStatus = _licenseGate.Evaluate();
                Log("License status at startup: " + _licenseStatus);
            }
            catch (Exception ex)
            {
                Log("License evaluation failed: " + ex);
            }

            // Keeps the license status refreshed in the background, independent of cashier
            // interaction.
            _licenseRefreshTimer = new System.Threading.Timer(
                LicenseRefreshTimerCallback,
                state: null,
                dueTime: LicenseFirstRefreshDelay,
                period: LicenseRefreshInterval);

            try
            {
                // Resolved only when registered; otherwise the handlers below are never attached.
                if (_serviceProvider.IsRegistered(typeof(ITransaction)))
                {
                    _transaction = (ITransaction)_serviceProvider.GetService(typeof(ITransaction));
                }

                if (_transaction != null)
                {
                    // Added and Changed both route to CheckUnderCost, so a price edit on an
                    // existing line is checked again.
                    _transaction.ItemEvent_Added += (ITransactionItem item, EventArgs e) => CheckUnderCost(item);
                    _transaction.ItemEvent_Changed += (ITransactionItem item, EventArgs e) => CheckUnderCost(item);
                    // One gate serves both stages; the stage string only labels the log, and
                    // _gateEvaluatedThisTransaction stops a passed gate from running a second
                    // time.
                    _transaction.TenderEvent_Before += (s, e) => Transaction_TenderGate(s, e, "Before");
                    _transaction.TenderEvent_After += (s, e) => Transaction_TenderGate(s, e, "After");
                    _transaction.TenderEvent_Begin += Transaction_TenderEvent_BeginWarning;
                    // A new transaction is starting: reset the per-transaction guards and
                    // re-evaluate the license, offering activation when not yet activated.
                    _transaction.TransactionEvent_Begin += () =>
                    {
                        // Guards are cleared first, so a new transaction starts without remembered
                        // warnings even when _licenseGate is null.
                        _warnedItemsThisTransaction.Clear();
                        _gateEvaluatedThisTransaction = false;
                        _licenseWarningShownThisTransaction = false;

                        if (_licenseGate != null)
                        {
                            _licenseStatus = _licenseGate.Evaluate();
                            // Only NotActivated opens the activation prompt; any other non-Active
                            // status is kept as evaluated.
                            if (_licenseStatus == LicenseStatus.NotActivated)
                            {
                                _licenseStatus = TryActivateInteractively();
                            }

                            // Runs after any activation attempt, on every transaction begin while
                            // a gate exists.
                            ShowLicenseNoticeIfDue();
                        }
                    };
                }

                Log("UnderCostExtensionController constructed. Transaction service resolved: " + (_transaction != null));

                // Fire-and-forget background update check.
                Task.Run(() => UpdateAgent.Start(
                    "UnderCost",
                    typeof(UnderCostExtensionController).Assembly.GetName().Version,
                    baseUrl: "https://license.vendor.example",
                    isBusy: IsUpdateBusy,
                    log: Log,
                    isExtensionActivated: () => new ScanDataExtensionSettingsRepository(_connectionString).GetEnabled()));
            }
            catch (Exception ex)
            {
                Log("UnderCostExtensionController constructor failed: " + ex);
            }
        }

        // Idle = empty cart, no sale in progress, not in a non-sale flow.
        private bool IsUpdateBusy()
        {
            // Without a transaction service there is nothing to interrupt, so it reports not busy.
            if (_transaction == null)
            {
                return false;
            }

            bool hasItems = _transaction.TransactionItemCollection.Count > 0;
            // Example: an empty cart on a Sales transaction whose state isn't Started returns
            // false; one item in the cart alone makes it true.
            bool mid = _transaction.TransactionState == TransactionState.Started;
            TransactionType type = _transaction.Transaction_TransactionType;
            bool nonSaleFlow =
                type == TransactionType.Void ||
                type == TransactionType.Reprint ||
                type == TransactionType.Adjustment ||
                type == TransactionType.NoSale ||
                type == TransactionType.StartingOrRecallingTransactions ||
                type == TransactionType.OpeningCashier;
            return hasItems || mid || nonSaleFlow;
        }

        // ------------------------------------------------------------------
        // Licensing (see LicenseGate.Evaluate / ActivateExtensionAsync)
        // ------------------------------------------------------------------

        // Live license re-check used by every POS-side entry point instead of trusting the
        // cached _licenseStatus field alone. Fails closed when a debugger is attached or the
        // evaluation throws.
        private LicenseStatus GetLiveLicenseStatus()
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                Log("License gate check found a debugger attached - treating as NotActivated (fail closed).");
                return LicenseStatus.NotActivated;
            }

            try
            {
                // A null gate also yields NotActivated, so every entry point treats a missing gate
                // as unlicensed.
                return _licenseGate?.Evaluate() ?? LicenseStatus.NotActivated;
            }
            catch (Exception ex)
            {
                Log("Live license re-check failed, failing closed: " + ex);
                return LicenseStatus.NotActivated;
            }
        }

        private void CheckUnderCost(ITransactionItem item)
        {
            try
            {
                // Runs on every item add and change; any status other than Active ends the check
                // without a prompt.
                LicenseStatus licenseStatus = GetLiveLicenseStatus();
                if (licenseStatus != LicenseStatus.Active)
                {
                    // Only the first blocked item in a transaction is logged; later ones return
                    // silently until TransactionEvent_Begin clears the flag.
                    if (!_licenseWarningShownThisTransaction)
                    {
                        _licenseWarningShownThisTransaction = true;
                        Log("CheckUnderCost blocked - license status is " + licenseStatus);
                    }
                    return;
                }

                if (item.IsCustomerDiscount) return;     // loyalty-discount items intentionally below cost; do not warn cashier.
                if (item.EffectivePrice <= 0m) return;   // free/zero-price item; nothing to warn about.

                // An ambiguous lookup surfaces as AmbiguousPosLookupException and is only logged
                // by the catch below.
                PosItemPriceRecord posItem = _itemAdapter.FindByLookupCode(item.ItemLookupCode);
                if (posItem == null) return; // Unknown barcode - real POS handles "not on file" natively; don't double up.

                // Add runs only after the price test passes and returns false for an item already
                // in the set, so each item prompts once. Example: cost 5.00 and price 4.25 warns
                // with a shortfall of 0.75; a later Changed event lowering that item to 4.00 stays
                // silent.
                if (item.EffectivePrice < posItem.Cost && _warnedItemsThisTransaction.Add(item))
                {
                    decimal belowCostBy = posItem.Cost - item.EffectivePrice;
                    RHMessageBox.Show($"Cashier alert: {item.ItemLookupCode} is priced below cost by {belowCostBy:C} (cost {posItem.Cost:C}). Not shown to customer.");
                    Log($"Under-cost warning: {item.ItemLookupCode} priced {item.EffectivePrice:C} below cost {posItem.Cost:C}");
                }
            }
            catch (AmbiguousPosLookupException ambiguousEx)
            {
                // Log-only here; the hard block on an ambiguous barcode happens at tender time.
                Log("AmbiguousPosLookupException during under-cost check: " + ambiguousEx.Message);
            }
            catch (Exception ex)
            {
                Log("CheckUnderCost failed: " + ex);
            }
        }

        // Advisory-only notice when tendering begins that a manager override will be needed.
        // The real block is Transaction_TenderGate on TenderEvent_Before/After.
        private void Transaction_TenderEvent_BeginWarning()
        {
            try
            {
                // Only Sales transactions are checked, and only while the licence is active.
                // Returns, voids and other types pass untouched.
                if (_transaction == null || _transaction.Transaction_TransactionType != TransactionType.Sales
                    || GetLiveLicenseStatus() != LicenseStatus.Active)
                {
                    return;
                }

                // Only the first active rule is used; with no rules there is nothing to warn
                // about.
                var rules = _underCostRuleRepository.GetActiveForStore(storeId: "1");
                if (rules.Count == 0)
                {
                    return;
                }

                UnderCostRule rule = rules[0];

                // Stops at the first line the pipeline rejects, so at most one notice appears per
                // tender begin.
                foreach (var line in BuildCurrentTransactionLines())
                {
                    string itemId = line.ItemId;
                    decimal unitPrice = line.UnitPrice;

                    if (line.IsCustomerDiscount)
                    {
                        continue;
                    }

                    // Lines without a price record, or that the rule doesn't judge under cost, are
                    // skipped.
                    PosItemPriceRecord posItem = _itemAdapter.FindByLookupCode(itemId);
                    if (posItem == null || !rule.IsUnderCost(unitPrice, posItem.Cost))
                    {
                        continue;
                    }

                    var validationContext = new UnderCostOverrideContext(
                        rule: rule,
                        storeId: "1",
                        sellingPrice: unitPrice,
                        cost: posItem.Cost,
                        isManagerAuthorized: false, // Intentionally conservative: never pre-authorize an early-warning context.
                        hasOverridePermission: false,
                        overrideReason: null);

                    // The context carries no authorization; the hard gate builds the same context
                    // and asks for an override when it fails, so a rejection here predicts that
                    // prompt.
                    ValidationResult result = _underCostPipeline.Validate(validationContext);
                    if (!result.IsValid)
                    {
                        // Advisory only - the Before/After gate (Transaction_TenderGate) is the real block.
                        RHMessageBox.Show("Heads up: this sale has an item priced below cost (" + itemId + ") and will need manager override before it can be tendered. Get a manager now to avoid delay at payment.");
                        Log("TenderEvent_Begin early warning shown for " + itemId + " (advisory only, not cancelable - hard gate still enforces on TenderEvent_After).");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Transaction_TenderEvent_BeginWarning failed: " + ex);
            }
        }

        // Hard tender-time gate on the cancelable TenderEvent_Before/After.
        private void Transaction_TenderGate(object sender, CancelEventArgs e, string stage)
        {
            Log($"Transaction_TenderGate fired (stage={stage}). _transaction is null: {_transaction == null}, TransactionType: {(_transaction?.Transaction_TransactionType.ToString() ?? "N/A")}");

            // Non-Sales transactions pass untouched.
            if (_transaction == null || _transaction.Transaction_TransactionType != TransactionType.Sales)
            {
                return;
            }

            // License is checked before the once-per-transaction guard, so activating
            // mid-transaction takes effect on the next tender attempt.
            LicenseStatus liveLicenseStatus = GetLiveLicenseStatus();
            // Unlike the blocking paths below, an unlicensed status lets the sale through instead
            // of cancelling tender.
            if (liveLicenseStatus != LicenseStatus.Active)
            {
                Log($"Transaction_TenderGate skipped (stage={stage}) - license status is {liveLicenseStatus}; sale allowed.");
                return;
            }

            // The flag is set only after every line has passed or been overridden; a cancel, an
            // exception or an empty rule list leaves it false, so the next tender attempt runs the
            // whole gate again. When Before passes, After skips here.
            if (_gateEvaluatedThisTransaction)
            {
                Log($"TenderGate: skipped (stage={stage}) - already evaluated this transaction.");
                return;
            }

            try
            {
                var rules = _underCostRuleRepository.GetActiveForStore(storeId: "1");
                Log($"TenderGate: TransactionType=Sales, rules found={rules.Count}");
                if (rules.Count == 0)
                {
                    return;
                }

                // First active rule only, as in the advisory check.
                UnderCostRule rule = rules[0];
                var lines = BuildCurrentTransactionLines();
                Log($"TenderGate: rule Mode={rule.Mode}, IsEnabled={rule.IsEnabled}, RequireOverrideReason={rule.RequireOverrideReason}, line count={lines.Count}");

                foreach (var line in lines)
                {
                    string itemId = line.ItemId;
                    decimal unitPrice = line.UnitPrice;

                    if (line.IsCustomerDiscount)
                    {
                        Log($"TenderGate: {itemId} skipped - IsCustomerDiscount=true (loyalty free item)");
                        continue;
                    }

                    // A line the adapter can't find is skipped, not blocked.
                    PosItemPriceRecord posItem = _itemAdapter.FindByLookupCode(itemId);
                    if (posItem == null)
                    {
                        Log($"TenderGate: {itemId} skipped - no cost/price info found by adapter");
                        continue;
                    }

                    if (!rule.IsUnderCost(unitPrice, posItem.Cost))
                    {
                        continue;
                    }

                    Log($"TenderGate: {itemId} is under cost - requires override authorization.");

                    var overrideContext = new UnderCostOverrideContext(
                        rule: rule,
                        storeId: "1",
                        sellingPrice: unitPrice,
                        cost: posItem.Cost,
                        isManagerAuthorized: false, // Unknown at tender time for the selling cashier; the override request below checks the overriding cashier.
                        hasOverridePermission: false,
                        overrideReason: null);

                    ValidationResult immediateCheck = _underCostPipeline.Validate(overrideContext);
                    Log($"TenderGate: {itemId} pipeline validation IsValid={immediateCheck.IsValid} Reason={immediateCheck.Reason}");
                    // A line the pipeline accepts without any authorization needs no override.
                    if (immediateCheck.IsValid)
                    {
                        continue;
                    }

                    // Each failing under-cost line gets its own override prompt, so a sale with
                    // two such lines asks twice.
                    bool overrideGranted = TryGetManagerOverride(out string authorizingManagerId, out string reason, rule);
                    Log($"TenderGate: {itemId} TryGetManagerOverride returned {overrideGranted}");
                    // A declined override cancels tender and stops checking further lines; the
                    // guard stays unset, so the next attempt starts again from the first line,
                    // including lines already overridden.
                    if (!overrideGranted)
                    {
                        e.Cancel = true;
                        RHMessageBox.Show("Cannot complete sale: " + immediateCheck.Reason);
                        return;
                    }

                    // Each granted override is appended with the overriding cashier's ID and the
                    // chosen reason, which is null when the rule doesn't require one; the selling
                    // cashier is recorded as "unknown".
                    _underCostAuditLogRepository.Append(UnderCostAuditEntry.Create(
                        cashierId: "unknown",
                        timestamp: DateTime.UtcNow,
                        transactionNumber: _transaction.Transaction_Number.ToString(),
                        itemLookupCode: itemId,
                        sellingPrice: unitPrice,
                        cost: posItem.Cost,
                        authorizingManagerId: authorizingManagerId,
                        overrideReason: reason));
                }

                _gateEvaluatedThisTransaction = true;
            }
            catch (AmbiguousPosLookupException ambiguousEx)
            {
                // Ambiguous lookups fail closed here, unlike the log-only handling in
                // CheckUnderCost.
                e.Cancel = true;
                RHMessageBox.Show("Cannot verify item cost - sale blocked pending manual review.");
                Log("AmbiguousPosLookupException during tender gate: " + ambiguousEx.Message);
            }
            catch (Exception ex)
            {
                // Any other failure also cancels tender, so a database or pipeline error blocks
                // the sale instead of letting it pass.
                e.Cancel = true;
                RHMessageBox.Show("Cannot verify sale eligibility - sale blocked pending manual review.");
                Log("Transaction_TenderEvent_Before failed: " + ex);
            }
        }

        // Opens POS's own cashier override login prompt and checks the cashier who logs in
        // against the rule; the original cashier is restored afterwards.
        private bool TryGetManagerOverride(out string authorizingManagerId, out string reason, UnderCostRule rule)
        {
            authorizingManagerId = null;
            reason = null;

            if (_transaction == null)
            {
                Log("TryGetManagerOverride: _transaction is null - denying.");
                return false;
            }

            // Drives the POS cashier-override login prompt and the matching logoff.
            var securityModel = new SecurityModel();
            // Captured before the prompt so the finally block can switch the transaction back to
            // this cashier.
            ICashier originalCashier = _transaction.Security.CurrentCashier;
            ICashier loggedInCashier = null;

            // Attached before the prompt opens so the login can be captured; loggedInCashier is
            // read as soon as the dialog call returns and stays null when no login succeeded.
            SecurityEventCashierOverrideLoginSuccessHandler loginHandler = cashier => loggedInCashier = cashier;
            _transaction.SecurityEvent_CashierOverride_LoginSuccess += loginHandler;
            try
            {
                securityModel.Security_CashierOverride_InvokeLoginDialog();
                return TryCompleteOverride(loggedInCashier, rule, out authorizingManagerId, out reason);
            }
            catch (Exception ex)
            {
                Log("TryGetManagerOverride failed: " + ex);
                return false;
            }
            finally
            {
                // Runs on every path, including the early returns above: detach the login handler,
                // log the override cashier off, then restore the original cashier.
                _transaction.SecurityEvent_CashierOverride_LoginSuccess -= loginHandler;

                bool loggedOff = false;
                // loggedOff only feeds the log line below and never changes the result.
                SecurityEventCashierOverrideLogoutSuccessHandler logoutHandler = cashier => loggedOff = true;
                _transaction.SecurityEvent_CashierOverride_LogoutSuccess += logoutHandler;
                try
                {
                    securityModel.Security_CashierOverride_LogOff();
                }
                finally
                {
                    _transaction.SecurityEvent_CashierOverride_LogoutSuccess -= logoutHandler;
                }

                // Restore the original cashier so the transaction doesn't keep running under
                // the overriding cashier's identity.
                if (originalCashier != null)
                {
                    try
                    {
                        // A failure to restore is logged and swallowed so it can't replace the
                        // method's return value with an exception.
                        _transaction.Security.Security_SetCashierForTransaction(originalCashier);
                    }
                    catch (Exception ex)
                    {
                        Log("TryGetManagerOverride: Security_SetCashierForTransaction(originalCashier) failed: " + ex);
                    }
                }

                Log($"TryGetManagerOverride: Security_CashierOverride_LogOff called, LogoutSuccess fired: {loggedOff}, restored original cashier: {(originalCashier?.Number ?? "(none captured)")}");
            }
        }

        private bool TryCompleteOverride(ICashier overridingCashier, UnderCostRule rule, out string authorizingManagerId, out string reason)
        {
            authorizingManagerId = null;
            reason = null;

            if (overridingCashier == null)
            {
                // Either the prompt was cancelled or the credentials didn't match a real
                // cashier/manager - treat exactly like a declined override.
                Log("TryGetManagerOverride: SecurityEvent_CashierOverride_LoginSuccess never fired - override login did not complete, denying.");
                return false;
            }

            // Mode decides which check the overriding cashier must pass; ManagersOnly and
            // PermissionBased continue to the reason step, every other mode returns false.
            switch (rule.Mode)
            {
                case UnderCostSaleMode.ManagersOnly:
                    // Manager rights are checked on the overriding cashier, not on the cashier
                    // running the sale.
                    bool hasManagerRights = _transaction.Security.Security_GetPermissionByUserPrivileges(
                        UserPrivilegesEnum.ManagerRights,
                        overridingCashier);
                    Log($"TryCompleteOverride: cashier {overridingCashier.Number} ({overridingCashier.Name}) hasManagerRights={hasManagerRights}");
                    if (!hasManagerRights)
                    {
                        Log("TryGetManagerOverride: cashier " + overridingCashier.Number + " (" + overridingCashier.Name + ") lacks ManagerRights (rule.Mode=ManagersOnly) - denying override.");
                        RHMessageBox.Show("Override denied: this requires manager-level credentials.");
                        return false;
                    }
                    break;

                case UnderCostSaleMode.NeverAllow:
                    Log("TryGetManagerOverride: rule.Mode=NeverAllow - override is never permitted, denying.");
                    RHMessageBox.Show("Cannot override: this store's policy never allows under-cost sales, regardless of authorization.");
                    return false;

                case UnderCostSaleMode.PermissionBased:
                    // Matched against the rule's configured POS user role names.
                    string cashierRoleName = _cashierRoleAdapter.GetPosUserRoleNameByCashierId(overridingCashier.ID);
                    bool roleAuthorized = UnderCostRule.IsRoleAuthorized(cashierRoleName, rule.AuthorizedPosUserRoles);
                    Log($"TryCompleteOverride: cashier {overridingCashier.Number} ({overridingCashier.Name}) POSUserRole={cashierRoleName ?? "(unresolved)"} isRoleAuthorized={roleAuthorized}");
                    if (!roleAuthorized)
                    {
                        Log("TryGetManagerOverride: cashier " + overridingCashier.Number + " (" + overridingCashier.Name + ") POSUserRole=" + (cashierRoleName ?? "(unresolved)") + " not authorized (rule.Mode=PermissionBased) - denying override.");
                        RHMessageBox.Show("Override denied: this account's POS User Role is not authorized to override under-cost sales.");
                        return false;
                    }
                    break;

                default:
                    // No permission check for this mode - fail closed.
                    Log($"TryGetManagerOverride: rule.Mode={rule.Mode} has no implemented permission check - denying (fail-closed).");
                    RHMessageBox.Show($"Cannot override: override mode '{rule.Mode}' is not yet supported by this extension.");
                    return false;
            }

            // The audit log records the overriding cashier's ID as the authorizing ID.
            authorizingManagerId = overridingCashier.ID.ToString();

            // Reason step only when the rule requires it; otherwise the override succeeds with
            // reason left null.
            if (rule.RequireOverrideReason)
            {
                // Reasons come from the Customer Discount reason codes; with none configured the
                // override fails even though the cashier was authorized.
                var reasonCodes = _transaction.ReasonCode_GetCollection(ReasonCodeType.CustomerDiscount);
                if (reasonCodes.Count == 0)
                {
                    RHMessageBox.Show("Cannot override: no reason codes configured. Create one in Store Manager (Reason Codes > Customer Discount) first.");
                    return false;
                }

                var reasonPicker = new ReasonCodePickerDialog();
                reasonPicker.Init(null);
                reasonPicker.SetChoices(reasonCodes);
                var dialog = new RHDialog();
                dialog.ShowDialog(reasonPicker);
                // Anything but an explicit true DialogResult, including null from closing the
                // dialog, counts as a decline.
                if (!(dialog.DialogResult is bool accepted) || !accepted)
                {
                    return false;
                }

                // Accepting with nothing selected also declines.
                if (reasonPicker.SelectedReasonCode == null)
                {
                    return false;
                }

                // Prefers the description; example: a code "DMG" with a blank description records
                // "DMG" as the reason.
                reason = string.IsNullOrWhiteSpace(reasonPicker.SelectedReasonCode.Description)
                    ? reasonPicker.SelectedReasonCode.Code
                    : reasonPicker.SelectedReasonCode.Description;
            }

            // authorizingManagerId is set only once the permission step has passed, so this
            // reports success when that step and any required reason step completed.
            return authorizingManagerId != null;
        }

        // ------------------------------------------------------------------

        // Translates the POS's live in-memory transaction items into the primitive line shape
        // the tender gate's pipeline needs.
        private List<(string ItemId, string DepartmentId, string CategoryId, decimal UnitPrice, int Quantity, bool IsCustomerDiscount)> BuildCurrentTransactionLines()
        {
            // Returns an empty list rather than null when no transaction is available, so callers
            // just iterate nothing.
            var lines = new List<(string ItemId, string DepartmentId, string CategoryId, decimal UnitPrice, int Quantity, bool IsCustomerDiscount)>();
            if (_transaction == null)
            {
                return lines;
            }

            foreach (ITransactionItem liveItem in _transaction.TransactionItemCollection)
            {
                // DepartmentId and CategoryId are null when the line has no Item; the tender
                // checks read only ItemId, UnitPrice and IsCustomerDiscount. Quantity rounds away
                // from zero, so 2.5 becomes 3, -2.5 becomes -3 and 1.4 becomes 1.
                lines.Add((
                    ItemId: liveItem.ItemLookupCode,
                    DepartmentId: liveItem.Item?.DepartmentID.ToString(),
                    CategoryId: liveItem.Item?.CategoryID.ToString(),
                    UnitPrice: liveItem.EffectivePrice,
                    Quantity: (int)Math.Round(liveItem.Quantity, MidpointRounding.AwayFromZero),
                    IsCustomerDiscount: liveItem.IsCustomerDiscount));
            }

            return lines;
        }

        // Shows the license activation dialog. Returns the fresh status; on any failure,
        // fails closed.
        private LicenseStatus TryActivateInteractively()
        {
            try
            {
                var dialog = new LicenseActivationDialog();
                dialog.Init(null);
                // Hands the dialog a callback that activates the entered key for "UnderCost" at
                // the configured extension version.
                dialog.SetActivationHandler(key => _licenseGate.ActivateExtensionAsync(
                    key,
                    "UnderCost",
                    LicenseConstants.ExtensionVersion));

                var host = new RHDialog();
                host.ShowDialog(dialog);
                // Re-evaluated after the dialog closes whatever the user did, so a cancelled
                // dialog just returns the unchanged status.
                return _licenseGate.Evaluate();
            }
            catch (Exception ex)
            {
                Log("License activation dialog failed: " + ex);
                return LicenseStatus.NotActivated;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread per timer tick; the try/catch keeps a failed refresh from
        /// surfacing out of this async void method.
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
                // Evaluate runs only after the refresh completes, so the cached status reflects
                // it.
                _licenseStatus = _licenseGate.Evaluate();
                Log("License background refresh completed. Status: " + _licenseStatus);
            }
            catch (Exception ex)
            {
                Log("License background refresh failed: " + ex);
            }
        }

        // Once-per-day license notice, shown when a new transaction begins. A failure here
        // only means the notice doesn't show.
        private void ShowLicenseNoticeIfDue()
        {
            try
            {
                string notice = _licenseGate?.CashierNotice();
                // TryClaimDailyNotice is consulted only when there is a notice to show; a null
                // notice ends the step.
                if (notice != null && LicenseGate.TryClaimDailyNotice())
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

        /// <summary>
        /// Appends one line per call to UnderCostExtension.log in a Dormetor\logs folder under
        /// CommonApplicationData, creating the folder on first use; the timestamp is local time in
        /// the round-trip "O" format.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Dormetor",
                    "logs");
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                File.AppendAllText(
                    Path.Combine(folder, "UnderCostExtension.log"),
                    DateTime.Now.ToString("O") + " " + message + Environment.NewLine);
            }
            catch
            {
                // Logging must never be able to break the POS event handler itself.
            }
        }
    }
}
