/*
 * Writes age-verification audit entries as rows and reads them back by time window, opening a new
 * connection for each call. Append inserts each entry under a freshly generated Guid and stores
 * the result enum by name. GetByDateRange selects the rows in an inclusive timestamp range and
 * rebuilds each through AgeVerificationAuditEntry.Create, parsing the stored name back into
 * AgeVerificationResult. The generated Id is not selected or returned.
 */
using System;
using System.Collections.Generic;
using Dapper;
using Microsoft.Data.SqlClient;
using Dormetor.Domain;
using Dormetor.Domain.Ports;

namespace Dormetor.Data;

// Dapper implementation of IAgeVerificationAuditLogRepository. Table: AgeVerificationAuditLog.
// Append-only log of minor-restricted sale attempts. This is not
// the checkout hot path, so no performance target.
public sealed class AgeVerificationAuditLogRepository : IAgeVerificationAuditLogRepository
{
    private readonly string _connectionString;

    public AgeVerificationAuditLogRepository(string connectionString) => _connectionString = connectionString;

    public void Append(AgeVerificationAuditEntry entry)
    {
        using var conn = new SqlConnection(_connectionString);
        // A new Guid is generated on every call, so appending the same entry twice produces two
        // distinct rows rather than a conflict.
        conn.Execute(
            "INSERT INTO AgeVerificationAuditLog\r\n" +
              "                  (Id, CashierId, [Timestamp], TransactionNumber, ItemLookupCode, MinimumAgeRequired, ComputedAge, Result)\r\n" +
              "              VALUES\r\n" +
              "                  (@Id, @CashierId, @Timestamp, @TransactionNumber, @ItemLookupCode, @MinimumAgeRequired, @ComputedAge, @Result)",
            new
            {
                Id = Guid.NewGuid(),
                entry.CashierId,
                entry.Timestamp,
                entry.TransactionNumber,
                entry.ItemLookupCode,
                entry.MinimumAgeRequired,
                entry.ComputedAge,
                Result = entry.Result.ToString()
            });
    }

    public IReadOnlyList<AgeVerificationAuditEntry> GetByDateRange(DateTimeOffset from, DateTimeOffset to)
    {
        using var conn = new SqlConnection(_connectionString);
        // Both bounds are inclusive, so an entry stamped exactly at `to` is returned. There is no
        // ORDER BY, so callers should not rely on the row order.
        var rows = conn.Query<AuditRow>(
            "SELECT CashierId, [Timestamp], TransactionNumber, ItemLookupCode, MinimumAgeRequired, ComputedAge, Result FROM AgeVerificationAuditLog WHERE [Timestamp] >= @from AND [Timestamp] <= @to",
            new { from, to });
        var result = new List<AgeVerificationAuditEntry>();
        foreach (var r in rows)
        {
            // An unknown Result name makes Enum.Parse throw, failing the whole range query.
            result.Add(AgeVerificationAuditEntry.Create(
                r.CashierId,
                r.Timestamp,
                r.TransactionNumber,
                r.ItemLookupCode,
                r.MinimumAgeRequired,
                r.ComputedAge,
                (AgeVerificationResult)Enum.Parse(typeof(AgeVerificationResult), r.Result)));
        }
        return result;
    }

    private sealed class AuditRow
    {
        public string CashierId { get; set; } = string.Empty;
        public DateTimeOffset Timestamp { get; set; }
        public string TransactionNumber { get; set; } = string.Empty;
        public string ItemLookupCode { get; set; } = string.Empty;
        public int MinimumAgeRequired { get; set; }
        /// <summary>
        /// This is nullable so that rows stored without a computed age still map.
        /// </summary>
        public int? ComputedAge { get; set; }
        public string Result { get; set; } = string.Empty;
    }
}
