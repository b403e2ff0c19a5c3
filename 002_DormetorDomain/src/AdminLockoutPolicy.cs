/*
 * Counts failed admin sign-ins and sets a 15-minute lock once the count reaches MaxFailedAttempts;
 * callers keep the returned AdminLockoutState.
 */
namespace Dormetor.Domain;

public static class AdminLockoutPolicy
{
    public const int MaxFailedAttempts = 5;

    public static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);

    public static bool IsLockedOut(DateTime? lockedUntil, DateTime now) =>
        lockedUntil.HasValue && lockedUntil.Value > now;

    public static AdminLockoutState RecordFailure(int failedAttempts, DateTime now)
    {
        // The count isn't capped, so every failure from the fifth on sets a fresh lock measured
        // from that failure's now. For example, 4 prior failures become 5 and lock.
        var newAttempts = failedAttempts + 1;
        var lockedUntil = newAttempts >= MaxFailedAttempts
            ? now.Add(LockoutDuration)
            : (DateTime?)null;
        return new AdminLockoutState(newAttempts, lockedUntil);
    }

    public static AdminLockoutState RecordSuccess() => new(0, null);
}

public sealed class AdminLockoutState
{
    public int FailedAttempts { get; }
    public DateTime? LockedUntil { get; }

    public AdminLockoutState(int failedAttempts, DateTime? lockedUntil)
    {
        FailedAttempts = failedAttempts;
        LockedUntil = lockedUntil;
    }
}
