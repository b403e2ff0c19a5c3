// An example POS host's sale (stubs/PosHostExample), not the host's: the plainest in-memory
// ITransaction that the plug-ins' calls need - the lines, the customer and the events. The window
// calls Begin, Scan, Tender, Post and Cancel where a cashier would; the plug-ins call the rest.
// It holds no item catalogue, reason codes or past sales; those are the host's database.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using RetailHero.POS.Contracts;
using RetailHero.POS.Core.Shared.Contracts.Arguments;
using RetailHero.POS.Core.Shared.Contracts.Models;
using RetailHero.POS.Core.Shared.Enumerations;
using RetailHero.POS.Resources;

namespace PosHostExample;

public sealed class InMemoryTransaction : ITransaction
{
    private readonly List<ITransactionItem> _items = new();
    private readonly Dictionary<string, int> _customerIds = new(StringComparer.OrdinalIgnoreCase);

    public event CustomActionEventHandler? CustomActionEvent;
    public event CancelableEventHandler? ItemEvent_AddedBefore;
    public event ItemEventHandler? ItemEvent_Added;
    public event ItemEventHandler? ItemEvent_Changed;
    public event ItemEventHandler? ItemEvent_Deleted;
    public event TransactionEventHandler? TenderEvent_Begin;
    public event CancelableEventHandler? TenderEvent_Before;
    public event CancelableEventHandler? TenderEvent_After;
    public event CustomerEventHandler? CustomerEvent_Selected;
    public event ScanCompletedEventHandler? TransactionEvent_ScanCompleted;
    public event TransactionEventHandler? TransactionEvent_Begin;
    public event TransactionEventHandler? TransactionEvent_Cancelled;
    public event CancelableEventHandler? TransactionEvent_PostedBefore;
    public event TransactionEventHandler? TransactionEvent_PostCancelled;
    public event PostCompletedEventHandler? TransactionEvent_PostCompleted;

    // The example never raises these: it has no clear-customer or clear-items key, a post in
    // memory does not fail, and the cashier-override login is the host's (SecurityModel).
    public event ClearedEventHandler ItemEvent_ItemsCleared { add { } remove { } }
    public event ClearedEventHandler CustomerEvent_Cleared { add { } remove { } }
    public event TransactionEventHandler TransactionEvent_PostFailed { add { } remove { } }
    public event SecurityEventCashierOverrideLoginSuccessHandler SecurityEvent_CashierOverride_LoginSuccess { add { } remove { } }
    public event SecurityEventCashierOverrideLogoutSuccessHandler SecurityEvent_CashierOverride_LogoutSuccess { add { } remove { } }

    public IReadOnlyList<ITransactionItem> TransactionItemCollection => _items;

    /// <summary>The line highlighted in the window.</summary>
    public ITransactionItem? SelectedItem { get; set; }

    /// <summary>Started while a sale is open; Posted before the first sale and after each one.</summary>
    public TransactionState TransactionState { get; private set; } = TransactionState.Posted;

    /// <summary>The example rings sales only.</summary>
    public TransactionType Transaction_TransactionType => TransactionType.Sales;

    public int Transaction_Number { get; private set; }

    public string? Transaction_Comment { get; set; }

    public ICustomer? Customer { get; private set; }

    public ISecurity Security { get; } = new ExampleSecurity();

    public bool IsTendered { get; private set; }

    /// <summary>Starts a new sale: the last one's lines, customer and comment go.</summary>
    public void Begin()
    {
        Transaction_Number++;
        ClearSale();
        IsTendered = false;
        TransactionState = TransactionState.Started;
        TransactionEvent_Begin?.Invoke();
    }

    /// <summary>Scanned or typed input: a plug-in may take it (an ID scan), else it becomes a line.</summary>
    public void Scan(string lookupCode, string description, decimal price, double quantity)
    {
        var e = new CancelEventArgs();
        TransactionEvent_ScanCompleted?.Invoke(lookupCode, e);
        if (!e.Cancel)
        {
            AddLine(new Line(lookupCode, description, price, quantity));
        }
    }

    /// <summary>A custom button: the command string goes to every plug-in.</summary>
    public void RaiseCustomAction(string command)
    {
        CustomActionEvent?.Invoke(command, EventArgs.Empty);
    }

    /// <summary>Returns false when a plug-in cancelled the tender.</summary>
    public bool Tender()
    {
        TenderEvent_Begin?.Invoke();
        var e = new CancelEventArgs();
        TenderEvent_Before?.Invoke(this, e);
        if (!e.Cancel)
        {
            TenderEvent_After?.Invoke(this, e);
        }
        IsTendered = !e.Cancel;
        return IsTendered;
    }

    /// <summary>Returns false when a plug-in cancelled the post.</summary>
    public bool Post()
    {
        var e = new CancelEventArgs();
        TransactionEvent_PostedBefore?.Invoke(this, e);
        if (e.Cancel)
        {
            TransactionEvent_PostCancelled?.Invoke();
            return false;
        }
        TransactionState = TransactionState.Posted;
        TransactionEvent_PostCompleted?.Invoke(Transaction_Number, Transaction_TransactionType);
        return true;
    }

    /// <summary>Voids the open sale.</summary>
    public void Cancel()
    {
        TransactionEvent_Cancelled?.Invoke();
        ClearSale();
        TransactionState = TransactionState.Posted;
    }

    private void ClearSale()
    {
        _items.Clear();
        SelectedItem = null;
        Customer = null;
        Transaction_Comment = null;
    }

    /// <summary>The example has no customer table: a customer is its account number, with an ID
    /// numbered in the order the accounts are first selected.</summary>
    public void Customer_Add(string accountNumber, bool flag)
    {
        if (!_customerIds.TryGetValue(accountNumber, out var id))
        {
            id = _customerIds.Count + 1;
            _customerIds[accountNumber] = id;
        }
        Customer = new ExampleCustomer(id, accountNumber);
        CustomerEvent_Selected?.Invoke(Customer, EventArgs.Empty);
    }

    /// <summary>The example has no item catalogue: the line has no description and no price.</summary>
    public void TransactionItem_Add(string itemLookupCode, double quantity)
    {
        AddLine(new Line(itemLookupCode, string.Empty, 0m, quantity));
    }

    public void TransactionItem_Remove(ITransactionItem item)
    {
        if (_items.Remove(item))
        {
            if (SelectedItem == item)
            {
                SelectedItem = null;
            }
            ItemEvent_Deleted?.Invoke(item, EventArgs.Empty);
        }
    }

    public void TransactionItem_SetPriceManual(ITransactionItem item, decimal price)
    {
        var line = (Line)item;
        line.Price = price;
        line.UnitDiscount = 0m;
        line.IsPriceManuallySet = true;
        ItemEvent_Changed?.Invoke(line, EventArgs.Empty);
    }

    public void TransactionItem_SetPriceManual(ITransactionItem item, decimal price, IReasonCode reasonCode)
    {
        TransactionItem_SetPriceManual(item, price);
    }

    public void TransactionItem_SetPriceManual(ITransactionItem item, decimal price, string? reasonCode)
    {
        TransactionItem_SetPriceManual(item, price);
    }

    /// <summary>The amount is the line's: it comes off the unit price per unit.</summary>
    public void TransactionItem_SetDiscount(ITransactionItem item, DiscountItemMethod method, decimal amount)
    {
        var line = (Line)item;
        line.UnitDiscount = amount / (decimal)line.Quantity;
        ItemEvent_Changed?.Invoke(line, EventArgs.Empty);
    }

    public void TransactionItem_SetDiscount(ITransactionItem item, DiscountItemMethod method, decimal amount, IReasonCode reasonCode)
    {
        TransactionItem_SetDiscount(item, method, amount);
    }

    public IReasonCode? ReasonCode_GetByCode(string code, ReasonCodeType type) => null;

    public IReadOnlyList<IReasonCode> ReasonCode_GetCollection(ReasonCodeType type) => Array.Empty<IReasonCode>();

    public IReadOnlyList<IPurchaseHistory>? PurchaseHistory_GetCollectionByCustomerId(int customerId) => null;

    public IPurchaseHistory? PurchaseHistory_GetFullByTransactionNumber(int transactionNumber) => null;

    public IReadOnlyList<IPurchaseHistoryEntry>? PurchaseHistoryEntry_GetCollectionByTransactionNumber(int transactionNumber) => null;

    /// <summary>Raises ItemEvent_AddedBefore with the line as sender; a plug-in may cancel the add.</summary>
    private void AddLine(Line line)
    {
        var e = new CancelEventArgs();
        ItemEvent_AddedBefore?.Invoke(line, e);
        if (e.Cancel)
        {
            return;
        }
        _items.Add(line);
        ItemEvent_Added?.Invoke(line, EventArgs.Empty);
    }

    private sealed class Line : ITransactionItem
    {
        public Line(string itemLookupCode, string description, decimal price, double quantity)
        {
            ItemLookupCode = itemLookupCode;
            Description = description;
            Price = price;
            Quantity = quantity;
        }

        public string ItemLookupCode { get; }
        public string Description { get; }
        public IItem? Item => null;
        public decimal Price { get; set; }
        public decimal UnitDiscount { get; set; }
        public decimal EffectivePrice => Price - UnitDiscount;
        public double Quantity { get; }
        public bool IsCustomerDiscount { get; set; }
        public bool IsManuallyDiscount => false;
        public bool IsPriceManuallySet { get; set; }

        public override string ToString() => $"{ItemLookupCode}  {Description}  {Quantity} x {EffectivePrice:C}";
    }

    private sealed class ExampleCustomer : ICustomer
    {
        public ExampleCustomer(int id, string accountNumber)
        {
            ID = id;
            AccountNumber = accountNumber;
        }

        public int ID { get; }
        public string AccountNumber { get; }
        public string FirstName => string.Empty;
        public string LastName => string.Empty;
    }

    /// <summary>No cashier is signed in and no privilege is granted: that is the host's.</summary>
    private sealed class ExampleSecurity : ISecurity
    {
        public ICashier? CurrentCashier { get; private set; }

        public void Security_SetCashierForTransaction(ICashier cashier) => CurrentCashier = cashier;

        public bool Security_GetPermissionByUserPrivileges(UserPrivilegesEnum privilege, ICashier cashier) => false;
    }
}
