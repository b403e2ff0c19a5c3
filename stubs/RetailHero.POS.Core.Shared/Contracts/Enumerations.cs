// Stand-in for the POS host's SDK (RetailHero.POS.Core.Shared.Enumerations): the members the
// plug-ins name, one name per thing. Not the host's code.
namespace RetailHero.POS.Core.Shared.Enumerations;

public enum TransactionType
{
    /// <summary>An ordinary sale.</summary>
    Sales,
    Return,
    ReturnWithoutOriginalRecipt,
    ReturnWithOriginalRecipt,
    ReturnForBin,
    ReturnByCategory,
    ReturnLayaway,
    ReturnWorkOrder,
    ExchangeIn,
    ExchangeOut,
    PurchaseOrder,
    Void,
    Reprint,
    Adjustment,
    NoSale,
    StartingOrRecallingTransactions,
    OpeningCashier,
}

public enum TransactionState
{
    Active,
    Started,
    Posted,
}

public enum ReasonCodeType
{
    CustomerDiscount,
}

public enum DiscountItemMethod
{
    /// <summary>The amount is money, not a percentage.</summary>
    Absolute,
}
