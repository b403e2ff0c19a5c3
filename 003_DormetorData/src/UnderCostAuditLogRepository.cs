/*
 * Stores and reads records of sales made below cost, in the UnderCostAuditLog table. Append only
 * inserts, never updates, and gives each row a new Guid key. GetByDateRange reads rows back
 * through the private AuditRow shape and rebuilds domain entries with UnderCostAuditEntry.Create.
 * The Id column is never read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Data.SqlClient;
using Dormetor.Domain;
using Dormetor.Domain.Ports;

namespace Dormetor.Data;

public sealed class UnderCostAuditLogRepository : IUnderCostAuditLogRepository
{
    private readonly string _connectionString;

    public UnderCostAuditLogRepository(string connectionString) => _connectionString = connectionString;

    public void Append(UnderCostAuditEntry entry)
    {
        using var connection = new SqlConnection(_connectionString);
        // The key is a new Guid on each call, so appending the same entry twice stores two rows.
        connection.Execute(
            """
            INSERT INTO UnderCostAuditLog
                (Id, CashierId, [Timestamp], TransactionNumber, ItemLookupCode, SellingPrice, Cost, OverrideReason, AuthorizingManagerId)
            VALUES
                (@Id, @CashierId, @Timestamp, @TransactionNumber, @ItemLookupCode, @SellingPrice, @Cost, @OverrideReason, @AuthorizingManagerId)
            """,
            new
            {
                Id = Guid.NewGuid(),
                entry.CashierId,
                entry.Timestamp,
                entry.TransactionNumber,
                entry.ItemLookupCode,
                entry.SellingPrice,
                entry.Cost,
                entry.OverrideReason,
                entry.AuthorizingManagerId
            });
    }

    /// <summary>
    /// Both bounds are inclusive: for one day's range from midnight to 23:59:59, a row stamped at
    /// exactly 23:59:59 is included and one at the next midnight is not. The query has no ORDER BY,
    /// so rows come back in no guaranteed order.
    /// </summary>
    public IReadOnlyList<UnderCostAuditEntry> GetByDateRange(DateTimeOffset from, DateTimeOffset to)
    {
        using var connection = new SqlConnection(_connectionString);
        return connection.Query<AuditRow>(
                "SELECT CashierId, [Timestamp], TransactionNumber, ItemLookupCode, SellingPrice, Cost, OverrideReason, AuthorizingManagerId FROM UnderCostAuditLog WHERE [Timestamp] >= @from AND [Timestamp] <= @to",
                new { from, to })
            .Select(r => UnderCostAuditEntry.Create(
                r.CashierId, r.Timestamp, r.TransactionNumber, r.ItemLookupCode,
                r.SellingPrice, r.Cost, r.OverrideReason, r.AuthorizingManagerId))
            .ToList();
    }

    /// <summary>
    /// Column-shaped target that Dapper fills by matching the selected column names to these
    /// settable properties. The empty-string defaults only matter if a property is never assigned.
    /// </summary>
    private sealed class AuditRow
    {
        public string CashierId                  { get; set; } = string.Empty;
        public DateTimeOffset Timestamp       { get; set; }
        public string TransactionNumber          { get; set; } = string.Empty;
        public string ItemLookupCode             { get; set; } = string.Empty;
        public decimal SellingPrice              { get; set; }
        public decimal Cost                      { get; set; }
        public string? OverrideReason            { get; set; }
        public string? AuthorizingManagerId      { get; set; }
    }
}
