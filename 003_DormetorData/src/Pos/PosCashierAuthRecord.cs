/*
 * Immutable pairing of a cashier's numeric id with their name.
 */
namespace Dormetor.Data.Pos;

public sealed class PosCashierAuthRecord
{
    public int CashierId { get; }
    public string Name { get; }

    public PosCashierAuthRecord(int cashierId, string name)
    {
        CashierId = cashierId;
        Name = name;
    }
}
