/*
 * Keeps loyalty points as one PointsLedgerEntry row per entry. This class only inserts rows and
 * never updates or deletes them. Loading reads every entry for one account, parses the stored type
 * name back into LedgerEntryType and hands the sequence to PointsLedger.Restore.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Dormetor.Domain;
using Dormetor.Domain.Ports;

namespace Dormetor.Data;

/// <summary>Dapper-based SQL Server points ledger (append-only).</summary>
public sealed class PointsLedgerRepository : IPointsLedgerRepository
{
    private readonly string _connectionString;
    public PointsLedgerRepository(string connectionString) => _connectionString = connectionString;

    /// <summary>
    /// There is no ORDER BY, so entries arrive in whatever order the server returns. An account
    /// with no rows yields a ledger restored from an empty sequence. Dapper buffers the rows by
    /// default, and the Select projection runs when Restore enumerates it.
    /// </summary>
    public PointsLedger GetByMemberAccountNumber(string accountNumber)
    {
        using var connection = new SqlConnection(_connectionString);
        var entries = connection.Query<EntryRow>(
            "SELECT Id, EntryType, Points, OccurredAt, ExpiresAt, Reference FROM PointsLedgerEntry WHERE MemberAccountNumber = @accountNumber",
            new { accountNumber })
            .Select(r => PointsLedgerEntry.Restore(r.Id, (LedgerEntryType)Enum.Parse(typeof(LedgerEntryType), r.EntryType), r.Points, r.OccurredAt, r.ExpiresAt, r.Reference));
        return PointsLedger.Restore(accountNumber, entries);
    }

    /// <summary>
    /// The account number is passed separately and written next to the entry's own fields. The
    /// entry type is stored by name, for example as the result of entry.Type.ToString().
    /// </summary>
    public void AppendEntry(string memberAccountNumber, PointsLedgerEntry entry)
    {
        using var connection = new SqlConnection(_connectionString);
        connection.Execute(
            @"INSERT INTO PointsLedgerEntry (Id, MemberAccountNumber, EntryType, Points, OccurredAt, ExpiresAt, Reference)
              VALUES (@Id, @MemberAccountNumber, @EntryType, @Points, @OccurredAt, @ExpiresAt, @Reference)",
            new
            {
                entry.Id,
                MemberAccountNumber = memberAccountNumber,
                EntryType = entry.Type.ToString(),
                entry.Points,
                entry.OccurredAt,
                entry.ExpiresAt,
                entry.Reference
            });
    }

    /// <summary>
    /// Holds EntryType as a string until it is parsed with Enum.Parse, which throws on an unknown
    /// name.
    /// </summary>
    private sealed class EntryRow
    {
        public Guid Id { get; set; }
        public string EntryType { get; set; } = string.Empty;
        public int Points { get; set; }
        public DateTimeOffset OccurredAt { get; set; }
        public DateTimeOffset? ExpiresAt { get; set; }
        public string Reference { get; set; } = string.Empty;
    }
}
