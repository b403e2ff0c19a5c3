/*
 * Holds one cashier's stored admin credentials and sign-in state as get-only values: the password
 * hash, the failed-attempt count and lock expiry that AdminLockoutPolicy reads and produces, and
 * the creation and last-login times.
 */
namespace Dormetor.Domain;

public sealed class AdminUserAuthRecord
{
    public int CashierId { get; }
    public AdminPasswordHash PasswordHash { get; }
    public int FailedAttempts { get; }
    public DateTime? LockedUntil { get; }
    public DateTime CreatedAt { get; }
    public DateTime? LastLoginAt { get; }

    public AdminUserAuthRecord(
        int cashierId,
        AdminPasswordHash passwordHash,
        int failedAttempts,
        DateTime? lockedUntil,
        DateTime createdAt,
        DateTime? lastLoginAt)
    {
        CashierId = cashierId;
        PasswordHash = passwordHash;
        FailedAttempts = failedAttempts;
        LockedUntil = lockedUntil;
        CreatedAt = createdAt;
        LastLoginAt = lastLoginAt;
    }
}
