/*
 * Port that loads a member's points ledger and appends entries by account number.
 */
namespace Dormetor.Domain.Ports;

public interface IPointsLedgerRepository
{
    PointsLedger GetByMemberAccountNumber(string accountNumber);
    void AppendEntry(string memberAccountNumber, PointsLedgerEntry entry);
}
