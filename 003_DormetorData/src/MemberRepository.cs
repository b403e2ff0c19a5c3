/*
 * Records and looks up member enrollments in the LoyaltyMember table, keyed by account number.
 * Each method uses one Dapper call on its own short-lived connection.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Dormetor.Domain;
using Dormetor.Domain.Ports;

namespace Dormetor.Data;

/// <summary>Dapper-based SQL Server adapter for <see cref="Member"/> enrollment.</summary>
public sealed class MemberRepository : IMemberRepository
{
    private readonly string _connectionString;
    public MemberRepository(string connectionString) => _connectionString = connectionString;

    /// <summary>
    /// This is a plain INSERT with no check for an existing row with the same account number.
    /// </summary>
    public void Add(Member member)
    {
        using var connection = new SqlConnection(_connectionString);
        connection.Execute(
            "INSERT INTO LoyaltyMember (AccountNumber, EnrollmentDate) VALUES (@AccountNumber, @EnrollmentDate)",
            new { member.AccountNumber, member.EnrollmentDate });
    }

    /// <summary>
    /// Returns null when no row matches, and Dapper throws if more than one row does. The Member is
    /// rebuilt with the stored enrollment date, not the current time.
    /// </summary>
    public Member? FindByAccountNumber(string accountNumber)
    {
        using var connection = new SqlConnection(_connectionString);
        var row = connection.QuerySingleOrDefault<MemberRow>(
            "SELECT AccountNumber, EnrollmentDate FROM LoyaltyMember WHERE AccountNumber = @accountNumber",
            new { accountNumber });
        return row is null ? null : Member.Create(row.AccountNumber, row.EnrollmentDate);
    }

    private sealed class MemberRow
    {
        public string AccountNumber { get; set; } = string.Empty;
        public DateTimeOffset EnrollmentDate { get; set; }
    }
}
