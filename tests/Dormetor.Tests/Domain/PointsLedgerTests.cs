/*
 * Checks PointsLedger, a list of point entries for one account whose balance is computed at a
 * chosen time. Accruals count until their expiry instant, and redemptions, clawbacks and signed
 * manual adjustments are applied against them. A redemption larger than the balance at its own
 * time is refused, while a clawback may push the balance below zero.
 */
using Dormetor.Domain;
using Xunit;

namespace Dormetor.Tests.Domain;

public class PointsLedgerTests
{
    private static readonly DateTimeOffset T0 = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);

    [Fact]
    public void GetBalance_CountsUnexpiredAccrualsLessRedemptionsClawbacksPlusAdjustments()
    {
        var ledger = new PointsLedger("5551234567");
        ledger.AddAccrual(400, T0, null, "sale-1");
        ledger.AddAccrual(100, T0, T0.AddDays(30), "sale-2");
        ledger.AddRedemption(150, T0.AddDays(1), "reward");
        ledger.AddClawback(20, T0.AddDays(2), "return");
        ledger.AddManualAdjustment(-30, T0.AddDays(3), "goodwill correction");

        // On day 29: 400 + 100 - 150 - 20 - 30 = 300; on day 30 sale-2's 100 has expired, leaving
        // 200.
        Assert.Equal(300, ledger.GetBalance(T0.AddDays(29)));
        Assert.Equal(200, ledger.GetBalance(T0.AddDays(30))); // the expiry instant already counts as expired
        Assert.Equal("goodwill correction", ledger.Entries[^1].Reference);
    }

    [Fact]
    public void AddRedemption_RefusesMoreThanTheBalanceAtItsOwnTime()
    {
        var ledger = new PointsLedger("A1");
        ledger.AddAccrual(100, T0, T0.AddDays(10), null);

        Assert.Throws<InvalidOperationException>(() => ledger.AddRedemption(101, T0.AddDays(1), null));
        // At day 10 the only accrual has expired, so even 100 exceeds the balance of 0.
        Assert.Throws<InvalidOperationException>(() => ledger.AddRedemption(100, T0.AddDays(10), null));
        ledger.AddRedemption(100, T0.AddDays(9), null);
        Assert.Equal(0, ledger.GetBalance(T0.AddDays(9)));
    }

    [Fact]
    public void AddClawback_MayDriveTheBalanceNegative()
    {
        var ledger = new PointsLedger("A1");
        ledger.AddAccrual(10, T0, null, null);
        ledger.AddClawback(25, T0, null);

        // 10 accrued less 25 clawed back gives -15; no floor at zero is applied.
        Assert.Equal(-15, ledger.GetBalance(T0));
    }

    [Fact]
    public void Adds_RejectInvalidPointsAndReasons()
    {
        var ledger = new PointsLedger("A1");
        Assert.Throws<ArgumentOutOfRangeException>(() => ledger.AddAccrual(0, T0, null, null));
        Assert.Throws<ArgumentOutOfRangeException>(() => ledger.AddRedemption(0, T0, null));
        Assert.Throws<ArgumentOutOfRangeException>(() => ledger.AddClawback(-1, T0, null));
        Assert.Throws<ArgumentOutOfRangeException>(() => ledger.AddManualAdjustment(0, T0, "reason"));
        Assert.Throws<ArgumentException>(() => ledger.AddManualAdjustment(5, T0, " "));
        Assert.Throws<ArgumentException>(() => new PointsLedger(""));
        // Each rejected call leaves the ledger without a new entry.
        Assert.Empty(ledger.Entries);
    }
}
