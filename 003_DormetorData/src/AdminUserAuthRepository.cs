using System;
using Dapper;
using Microsoft.Data.SqlClient;
using Dormetor.Domain;
using Dormetor.Domain.Ports;

namespace Dormetor.Data;

// Dapper implementation of IAdminUserAuthRepository. Table: AdminUserAuth. Per-CashierId
// admin-only credential store. Admin sign-in is a low-frequency configuration
// path, NOT the checkout hot path, so no performance target.
public sealed class AdminUserAuthRepository : IAdminUserAuthRepository
{
    private readonly string _connectionString;

    public AdminUserAuthRepository(string connectionString) => _connectionString = connectionString;

    public AdminUserAuthRecord? FindByCashierId(int cashierId)
    {
        using var conn = new SqlConnection(_connectionString);
        // QuerySingleOrDefault returns null for no row and throws if more than one row matches, so
        // CashierID is expected to be unique.
        var row = conn.QuerySingleOrDefault<Row>(
            "SELECT CashierID, PasswordHash, Salt, Iterations, FailedAttempts, LockedUntil, CreatedAt, LastLoginAt " +
                "FROM AdminUserAuth WHERE CashierID = @cashierId",
            new { cashierId });
        return row == null ? null : Map(row);
    }

    public void Create(int cashierId, AdminPasswordHash passwordHash, DateTime now)
    {
        using var conn = new SqlConnection(_connectionString);
        // A new credential starts with zero failures, no lockout and no last login.
        conn.Execute(
            "INSERT INTO AdminUserAuth (CashierID, PasswordHash, Salt, Iterations, FailedAttempts, LockedUntil, CreatedAt, LastLoginAt) " +
                "VALUES (@cashierId, @hash, @salt, @iterations, 0, NULL, @now, NULL)",
            new { cashierId, hash = passwordHash.Hash, salt = passwordHash.Salt, iterations = passwordHash.Iterations, now });
    }

    // A password change is the authoritative clear of a lockout: reset the attempt
    // counter and any lockout.
    public void UpdatePassword(int cashierId, AdminPasswordHash passwordHash, DateTime now)
    {
        using var conn = new SqlConnection(_connectionString);
        // An unknown cashierId updates no row and raises no error; the same holds for
        // RecordLoginOutcome and Delete.
        conn.Execute(
            "UPDATE AdminUserAuth SET PasswordHash = @hash, Salt = @salt, Iterations = @iterations, " +
                "FailedAttempts = 0, LockedUntil = NULL " +
                "WHERE CashierID = @cashierId",
            new { cashierId, hash = passwordHash.Hash, salt = passwordHash.Salt, iterations = passwordHash.Iterations });
    }

    // Persist the outcome of a non-delay sign-in attempt: the new lockout state and, on success,
    // LastLoginAt.
    public void RecordLoginOutcome(int cashierId, AdminLockoutState lockoutState, bool success, DateTime now)
    {
        using var conn = new SqlConnection(_connectionString);
        // LastLoginAt moves only on success; a failed outcome keeps the previous value. The
        // counter and lockout are overwritten with the caller's state, unlike RecordFailedAttempt
        // which increments in the database.
        conn.Execute(
            "UPDATE AdminUserAuth SET " +
                "FailedAttempts = @failedAttempts, " +
                "LockedUntil = @lockedUntil, " +
                "LastLoginAt = CASE WHEN @success = 1 THEN @now ELSE LastLoginAt END " +
                "WHERE CashierID = @cashierId",
            new { cashierId, failedAttempts = lockoutState.FailedAttempts, lockedUntil = lockoutState.LockedUntil, success, now });
    }

    public void Delete(int cashierId)
    {
        using var conn = new SqlConnection(_connectionString);
        conn.Execute(
            "DELETE FROM AdminUserAuth WHERE CashierID = @cashierId",
            new { cashierId });
    }

    // Count one failed sign-in. The new count and lockout are computed against the freshly-read
    // FailedAttempts (not the app-cached count), so two concurrent wrong-password attempts against
    // a row with 4 failures yield 6 failures and a lockout-trigger transition.
    // A single statement counts, decides, and writes atomically with no race window.
    public AdminLockoutState RecordFailedAttempt(int cashierId, DateTime now)
    {
        using var conn = new SqlConnection(_connectionString);
        // The lockout end is computed before the statement, so it is now plus the policy duration;
        // e.g. a 15-minute duration at 10:00 gives 10:15.
        var lockedUntilCandidate = now.Add(AdminLockoutPolicy.LockoutDuration);
        // In SQL Server, FailedAttempts on the right of SET reads the pre-update value, so the
        // CASE tests the new count: at 4 failures the fifth reaches 5 and sets LockedUntil. Below
        // the threshold the existing LockedUntil is kept. QuerySingle throws if no row has this
        // CashierID.
        var row = conn.QuerySingle<LockoutRow>(
            "UPDATE AdminUserAuth " +
                "SET FailedAttempts = FailedAttempts + 1, " +
                "    LockedUntil = CASE WHEN FailedAttempts + 1 >= @maxAttempts THEN @lockedUntilCandidate ELSE LockedUntil END " +
                "OUTPUT INSERTED.FailedAttempts, INSERTED.LockedUntil " +
                "WHERE CashierID = @cashierId",
            new
            {
                cashierId,
                maxAttempts = AdminLockoutPolicy.MaxFailedAttempts,
                lockedUntilCandidate
            });
        return new AdminLockoutState(row.FailedAttempts, row.LockedUntil);
    }

    private static AdminUserAuthRecord Map(Row row) => new AdminUserAuthRecord(
        row.CashierID,
        new AdminPasswordHash(row.PasswordHash, row.Salt, row.Iterations),
        row.FailedAttempts,
        row.LockedUntil,
        row.CreatedAt,
        row.LastLoginAt);

    private sealed class Row
    {
        public int CashierID { get; set; }
        public string PasswordHash { get; set; } = string.Empty;
        public string Salt { get; set; } = string.Empty;
        public int Iterations { get; set; }
        public int FailedAttempts { get; set; }
        public DateTime? LockedUntil { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? LastLoginAt { get; set; }
    }

    private sealed class LockoutRow
    {
        public int FailedAttempts { get; set; }
        public DateTime? LockedUntil { get; set; }
    }
}
