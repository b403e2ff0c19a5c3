// Stand-in for the POS host's SDK (RetailHero.POS.Core.Shared.Contracts.Models): the sale, its
// lines, customer, reason codes, purchase history and security, as the plug-ins call them.
// Not the host's code; the host implements these.
using System;
using System.Collections.Generic;
using RetailHero.POS.Contracts;
using RetailHero.POS.Core.Shared.Contracts.Arguments;
using RetailHero.POS.Core.Shared.Enumerations;
using RetailHero.POS.Resources;

namespace RetailHero.POS.Core.Shared.Contracts.Models;

/// <summary>The POS's current sale.</summary>
public interface ITransaction
{
    event CustomActionEventHandler CustomActionEvent;
    event CancelableEventHandler ItemEvent_AddedBefore;
    event ItemEventHandler ItemEvent_Added;
    event ItemEventHandler ItemEvent_Changed;
    event ItemEventHandler ItemEvent_Deleted;
    event ClearedEventHandler ItemEvent_ItemsCleared;
    event TransactionEventHandler TenderEvent_Begin;
    event CancelableEventHandler TenderEvent_Before;
    event CancelableEventHandler TenderEvent_After;
    event CustomerEventHandler CustomerEvent_Selected;
    event ClearedEventHandler CustomerEvent_Cleared;
    event ScanCompletedEventHandler TransactionEvent_ScanCompleted;
    event TransactionEventHandler TransactionEvent_Begin;
    event TransactionEventHandler TransactionEvent_Cancelled;
    event CancelableEventHandler TransactionEvent_PostedBefore;
    event TransactionEventHandler TransactionEvent_PostFailed;
    event TransactionEventHandler TransactionEvent_PostCancelled;
    event PostCompletedEventHandler TransactionEvent_PostCompleted;
    event SecurityEventCashierOverrideLoginSuccessHandler SecurityEvent_CashierOverride_LoginSuccess;
    event SecurityEventCashierOverrideLogoutSuccessHandler SecurityEvent_CashierOverride_LogoutSuccess;

    IReadOnlyList<ITransactionItem> TransactionItemCollection { get; }
    ITransactionItem? SelectedItem { get; }
    TransactionState TransactionState { get; }
    TransactionType Transaction_TransactionType { get; }
    int Transaction_Number { get; }
    /// <summary>Printed on the receipt.</summary>
    string? Transaction_Comment { get; set; }
    ICustomer? Customer { get; }
    ISecurity Security { get; }

    /// <summary>Puts the customer on the sale. Every caller passes false as the flag.</summary>
    void Customer_Add(string accountNumber, bool flag);
    void TransactionItem_Add(string itemLookupCode, double quantity);
    void TransactionItem_Remove(ITransactionItem item);
    void TransactionItem_SetPriceManual(ITransactionItem item, decimal price);
    void TransactionItem_SetPriceManual(ITransactionItem item, decimal price, IReasonCode reasonCode);
    void TransactionItem_SetPriceManual(ITransactionItem item, decimal price, string? reasonCode);
    void TransactionItem_SetDiscount(ITransactionItem item, DiscountItemMethod method, decimal amount);
    void TransactionItem_SetDiscount(ITransactionItem item, DiscountItemMethod method, decimal amount, IReasonCode reasonCode);
    IReasonCode? ReasonCode_GetByCode(string code, ReasonCodeType type);
    IReadOnlyList<IReasonCode> ReasonCode_GetCollection(ReasonCodeType type);
    IReadOnlyList<IPurchaseHistory>? PurchaseHistory_GetCollectionByCustomerId(int customerId);
    IPurchaseHistory? PurchaseHistory_GetFullByTransactionNumber(int transactionNumber);
    IReadOnlyList<IPurchaseHistoryEntry>? PurchaseHistoryEntry_GetCollectionByTransactionNumber(int transactionNumber);
}

/// <summary>A line of the sale.</summary>
public interface ITransactionItem
{
    string ItemLookupCode { get; }
    string Description { get; }
    IItem? Item { get; }
    decimal EffectivePrice { get; }
    double Quantity { get; }
    bool IsCustomerDiscount { get; set; }
    bool IsManuallyDiscount { get; }
    bool IsPriceManuallySet { get; }
}

/// <summary>An item of the POS catalogue.</summary>
public interface IItem
{
    int ID { get; }
    string ItemLookupCode { get; }
    string Description { get; }
    int DepartmentID { get; }
    int CategoryID { get; }
}

public interface ICustomer
{
    int ID { get; }
    string AccountNumber { get; }
    string FirstName { get; }
    string LastName { get; }
}

public interface IReasonCode
{
    string Code { get; }
    string Description { get; }
}

/// <summary>A past sale of a customer.</summary>
public interface IPurchaseHistory
{
    int TransactionNumber { get; }
    DateTime Time { get; }
    decimal Total { get; }
    IReadOnlyList<IPurchaseHistoryEntry>? PurchaseHistoryEntryCollection { get; }
}

/// <summary>A line of a past sale.</summary>
public interface IPurchaseHistoryEntry
{
    int ItemID { get; }
    IItem? Item { get; }
    string ItemLookupCode { get; }
    string Description { get; }
    string ExtendedDescription { get; }
    double Quantity { get; }
    decimal Price { get; }
}

/// <summary>The sale's cashier and permissions.</summary>
public interface ISecurity
{
    ICashier? CurrentCashier { get; }
    void Security_SetCashierForTransaction(ICashier cashier);
    bool Security_GetPermissionByUserPrivileges(UserPrivilegesEnum privilege, ICashier cashier);
}
