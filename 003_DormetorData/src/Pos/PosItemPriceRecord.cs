/*
 * Read-only price entry tying an item lookup code to its cost and selling price.
 */
namespace Dormetor.Data.Pos;

public sealed class PosItemPriceRecord
{
    public string LookupCode { get; }
    public decimal Cost { get; }
    public decimal Price { get; }

    public PosItemPriceRecord(string lookupCode, decimal cost, decimal price)
    {
        LookupCode = lookupCode;
        Cost = cost;
        Price = price;
    }
}
