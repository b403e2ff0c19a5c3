/*
 * Holds one ledger entry that cannot change after creation: its type, point amount, time, optional
 * expiry and optional reference. Restore calls the internal constructor, so stored entries can
 * also be rebuilt from outside this assembly.
 */
namespace Dormetor.Domain;

public sealed class PointsLedgerEntry
{
    internal PointsLedgerEntry(
        Guid id,
        LedgerEntryType type,
        int points,
        DateTimeOffset occurredAt,
        DateTimeOffset? expiresAt,
        string? reference)
    {
        Id = id;
        Type = type;
        Points = points;
        OccurredAt = occurredAt;
        ExpiresAt = expiresAt;
        Reference = reference;
    }

    public static PointsLedgerEntry Restore(
        Guid id,
        LedgerEntryType type,
        int points,
        DateTimeOffset occurredAt,
        DateTimeOffset? expiresAt,
        string? reference) =>
        new(id, type, points, occurredAt, expiresAt, reference);

    public Guid Id { get; }
    public LedgerEntryType Type { get; }
    public int Points { get; }
    public DateTimeOffset OccurredAt { get; }
    public DateTimeOffset? ExpiresAt { get; }
    public string? Reference { get; }

    /// <summary>
    /// An entry with no expiry never expires, and the expiry time counts as already expired: an
    /// entry expiring exactly at asOf is excluded.
    /// </summary>
    public bool IsExpiredAsOf(DateTimeOffset asOf) =>
        ExpiresAt.HasValue && ExpiresAt.Value <= asOf;
}
