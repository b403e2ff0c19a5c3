/*
 * Keeps a member's points history as a growing list of entries and works out the balance from that
 * list each time it is asked, rather than keeping a running total. Accruals, redemptions,
 * clawbacks and manual adjustments are added through separate methods, and each method checks its
 * own inputs. Only a redemption is checked against the balance, and that balance is taken as of
 * the redemption's time. Restore rebuilds a ledger from stored entries without running any of
 * these checks.
 */
namespace Dormetor.Domain;

public sealed class PointsLedger
{
    /// <summary>
    /// Entries are only ever added, never edited or removed, so GetBalance can recompute the total
    /// from this list on every call.
    /// </summary>
    private readonly List<PointsLedgerEntry> _entries = new();

    public PointsLedger(string memberAccountNumber)
    {
        if (string.IsNullOrWhiteSpace(memberAccountNumber))
            throw new ArgumentException("Member account number is required.", nameof(memberAccountNumber));

        MemberAccountNumber = memberAccountNumber;
    }

    public static PointsLedger Restore(string memberAccountNumber, IEnumerable<PointsLedgerEntry> entries)
    {
        var ledger = new PointsLedger(memberAccountNumber);
        // Stored entries are taken exactly as given, with no positivity or balance checks, so a
        // restored ledger can hold a negative balance.
        ledger._entries.AddRange(entries);
        return ledger;
    }

    public string MemberAccountNumber { get; }

    public IReadOnlyList<PointsLedgerEntry> Entries => _entries;

    /// <summary>
    /// No entry is filtered by OccurredAt, so entries dated after asOf still count; asOf only
    /// decides which accruals have expired.
    /// </summary>
    public int GetBalance(DateTimeOffset asOf)
    {
        // Example: an accrual of 100 that expired before asOf, an accrual of 50, a redemption of
        // 30 and an adjustment of -5 give 50 - 30 - 0 + (-5) = 15.
        var earned = _entries.Where(e => e.Type == LedgerEntryType.Accrual && !e.IsExpiredAsOf(asOf)).Sum(e => e.Points);
        var redeemed = _entries.Where(e => e.Type == LedgerEntryType.Redemption).Sum(e => e.Points);
        var clawback = _entries.Where(e => e.Type == LedgerEntryType.Clawback).Sum(e => e.Points);
        var adjustment = _entries.Where(e => e.Type == LedgerEntryType.ManualAdjustment).Sum(e => e.Points);

        // Redemptions and clawbacks are stored as positive numbers and subtracted here, while
        // manual adjustments keep their own sign and are added.
        return earned - redeemed - clawback + adjustment;
    }

    public void AddAccrual(int points, DateTimeOffset occurredAt, DateTimeOffset? expiresAt, string? reference)
    {
        if (points <= 0)
            throw new ArgumentOutOfRangeException(nameof(points), points, "Accrual points must be positive.");

        _entries.Add(new PointsLedgerEntry(Guid.NewGuid(), LedgerEntryType.Accrual, points, occurredAt, expiresAt, reference));
    }

    public void AddRedemption(int points, DateTimeOffset occurredAt, string? reference)
    {
        if (points <= 0)
            throw new ArgumentOutOfRangeException(nameof(points), points, "Redemption points must be positive.");

        // The balance is taken at occurredAt, so accruals that have expired by that time cannot
        // pay for the redemption.
        var available = GetBalance(occurredAt);
        if (points > available)
            throw new InvalidOperationException($"Cannot redeem {points} points: only {available} available as of {occurredAt}.");

        _entries.Add(new PointsLedgerEntry(Guid.NewGuid(), LedgerEntryType.Redemption, points, occurredAt, null, reference));
    }

    public void AddClawback(int points, DateTimeOffset occurredAt, string? reference)
    {
        if (points <= 0)
            throw new ArgumentOutOfRangeException(nameof(points), points, "Clawback points must be positive.");

        // A clawback is not checked against the balance, so it can take the balance below zero.
        _entries.Add(new PointsLedgerEntry(Guid.NewGuid(), LedgerEntryType.Clawback, points, occurredAt, null, reference));
    }

    public void AddManualAdjustment(int points, DateTimeOffset occurredAt, string reason)
    {
        if (points == 0)
            throw new ArgumentOutOfRangeException(nameof(points), points, "Adjustment points must be non-zero.");
        if (string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException("A reason is required for a manual adjustment.", nameof(reason));

        // The reason for the adjustment is stored in the entry's Reference field.
        _entries.Add(new PointsLedgerEntry(Guid.NewGuid(), LedgerEntryType.ManualAdjustment, points, occurredAt, null, reason));
    }
}
