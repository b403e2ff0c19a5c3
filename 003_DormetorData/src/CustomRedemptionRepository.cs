/*
 * Inserts one custom-redemption record per call as a single row, opening a fresh connection each
 * time; the class only writes. Scope is stored as its enum name via ToString, so anything reading
 * the table must parse it back by name, and renaming a scope member breaks that parse for existing
 * rows.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Dormetor.Domain;
using Dormetor.Domain.Ports;

namespace Dormetor.Data;

// Dapper implementation of ICustomRedemptionRepository. Table: CustomRedemption. Append-only
// redemption log; checkout fulfillment path.
public sealed class CustomRedemptionRepository : ICustomRedemptionRepository
{
    private readonly string _connectionString;

    public CustomRedemptionRepository(string connectionString) => _connectionString = connectionString;

    public void Append(CustomRedemptionRecord record)
    {
        using var conn = new SqlConnection(_connectionString);
        // Id and CreatedAt come from the record as given; nothing here generates or timestamps
        // them, so the caller owns both values.
        conn.Execute(
            "INSERT INTO CustomRedemption\r\n" +
              "                  (Id, Scope, ProductId, ItemDescription, Quantity, ValueCovered, PointsUsed,\r\n" +
              "                   TransactionNumber, MemberAccountNumber, AuthorizingCashierId, CreatedAt)\r\n" +
              "              VALUES\r\n" +
              "                  (@Id, @Scope, @ProductId, @ItemDescription, @Quantity, @ValueCovered, @PointsUsed,\r\n" +
              "                   @TransactionNumber, @MemberAccountNumber, @AuthorizingCashierId, @CreatedAt)",
            new
            {
                record.Id,
                Scope = record.Scope.ToString(),
                record.ProductId,
                record.ItemDescription,
                record.Quantity,
                record.ValueCovered,
                record.PointsUsed,
                record.TransactionNumber,
                record.MemberAccountNumber,
                record.AuthorizingCashierId,
                record.CreatedAt
            });
    }
}
