/*
 * Three time windows for earn rules; Always is the zero default.
 */
namespace Dormetor.Domain;

public enum EarnTimeWindowType
{
    Always,
    RecurringWeekly,
    DateRange,
}
