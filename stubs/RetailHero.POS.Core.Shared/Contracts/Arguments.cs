// Stand-in for the POS host's SDK (RetailHero.POS.Core.Shared.Contracts.Arguments): the handler
// types of the ITransaction events, shaped after the plug-ins' handlers. Not the host's code.
using System;
using System.ComponentModel;
using RetailHero.POS.Core.Shared.Contracts.Models;
using RetailHero.POS.Core.Shared.Enumerations;

namespace RetailHero.POS.Core.Shared.Contracts.Arguments;

/// <summary>A custom button was pressed; parameter is the button's command string.</summary>
public delegate void CustomActionEventHandler(object parameter, EventArgs e);

/// <summary>Raised before something happens; setting e.Cancel stops it. For ItemEvent_AddedBefore
/// the sender is the item being added.</summary>
public delegate void CancelableEventHandler(object sender, CancelEventArgs e);

public delegate void ItemEventHandler(ITransactionItem item, EventArgs e);

public delegate void CustomerEventHandler(ICustomer customer, EventArgs e);

/// <summary>The customer was cleared, or all items were.</summary>
public delegate void ClearedEventHandler(EventArgs e);

public delegate void ScanCompletedEventHandler(string input, CancelEventArgs e);

public delegate void TransactionEventHandler();

public delegate void PostCompletedEventHandler(int transactionNumber, TransactionType transactionType);
