/*
 * Storage port for Admin login records keyed by cashier id. Callers pass the current time into
 * every write, and RecordFailedAttempt returns an AdminLockoutState.
 */
namespace Dormetor.Domain.Ports;

public interface IAdminUserAuthRepository
{
    AdminUserAuthRecord? FindByCashierId(int cashierId);
    void Create(int cashierId, AdminPasswordHash passwordHash, DateTime now);
    void UpdatePassword(int cashierId, AdminPasswordHash passwordHash, DateTime now);
    void RecordLoginOutcome(int cashierId, AdminLockoutState lockoutState, bool success, DateTime now);
    void Delete(int cashierId);
    AdminLockoutState RecordFailedAttempt(int cashierId, DateTime now);
}
