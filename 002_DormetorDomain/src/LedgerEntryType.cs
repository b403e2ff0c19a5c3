/*
 * Four kinds of points ledger entry; Accrual is the zero default.
 */
namespace Dormetor.Domain;

public enum LedgerEntryType
{
    Accrual,
    Redemption,
    Clawback,
    ManualAdjustment,
}
