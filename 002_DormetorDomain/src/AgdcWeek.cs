/*
 * Date arithmetic for weeks that end on Saturday: each helper derives a week ending, upload date
 * or deadline from a date, and the time of day is dropped.
 */
namespace Dormetor.Domain;

public static class AgdcWeek
{
    public static DateTime WeekEnding(DateTime date)
    {
        // A Saturday maps to itself; a Wednesday adds 3 days and a Sunday adds 6.
        var daysUntilSaturday = ((int)DayOfWeek.Saturday - (int)date.DayOfWeek + 7) % 7;
        return date.Date.AddDays(daysUntilSaturday);
    }

    public static DateTime MostRecentCompleted(DateTime today) =>
        WeekEnding(today).AddDays(-7);

    public static DateTime AutoUploadDate(DateTime weekEnding) =>
        weekEnding.Date.AddDays(2);

    public static DateTime SubmissionDeadline(DateTime weekEnding) =>
        weekEnding.Date.AddDays(3);

    public static bool IsUploadable(DateTime weekEnding, DateTime today) =>
        weekEnding.DayOfWeek == DayOfWeek.Saturday &&
        weekEnding.Date <= MostRecentCompleted(today);
}
