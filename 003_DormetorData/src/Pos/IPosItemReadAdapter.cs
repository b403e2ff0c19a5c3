namespace Dormetor.Data.Pos;

/// <summary>
/// Item price lookups against RMH's <c>Item</c> table.
/// </summary>
public interface IPosItemReadAdapter
{
    /// <summary>
    /// The cost and price of the item with this lookup code; null when there is none.
    /// </summary>
    PosItemPriceRecord? FindByLookupCode(string lookupCode);
}
