/*
 * Checks FormParse's text helpers. SplitIds trims each entry and drops blank ones. Decimal, Int
 * and Date give null for blank text and parse with invariant culture, so " 1,234.50 " reads as
 * 1234.5. Text that does not parse throws exactly the exception the caller's factory returns. Date
 * reads yyyy-MM-dd as a DateTimeOffset at local midnight or, with the flag true, at the last tick
 * of that day.
 */
using Dormetor.Admin;
using Xunit;

namespace Dormetor.Tests.Admin;

public class FormParseTests
{
    /// <summary>
    /// A single shared instance, so Assert.Same can prove the helpers throw the factory's exception
    /// rather than one of their own.
    /// </summary>
    private static readonly Exception Invalid = new FormatException("bad field");

    [Fact]
    public void SplitIds_TrimsAndDropsBlankEntries()
    {
        Assert.Equal(new[] { "1", "2" }, FormParse.SplitIds("1, ,2 "));
    }

    [Fact]
    public void BlankText_IsUnset_AndValidTextParsesInvariant()
    {
        Assert.Null(FormParse.Decimal("  ", () => Invalid));
        Assert.Null(FormParse.Int("", () => Invalid));
        Assert.Null(FormParse.Date(" ", true, () => Invalid));

        Assert.Equal(1234.5m, FormParse.Decimal(" 1,234.50 ", () => Invalid));
        Assert.Equal(42, FormParse.Int(" 42 ", () => Invalid));
    }

    [Fact]
    public void TextThatDoesNotParse_ThrowsTheCallersException()
    {
        Assert.Same(Invalid, Assert.ThrowsAny<Exception>(() => FormParse.Decimal("1.2.3", () => Invalid)));
        Assert.Same(Invalid, Assert.ThrowsAny<Exception>(() => FormParse.Int("1.5", () => Invalid)));
        // A slash-separated date is rejected even though each of its numbers is in range.
        Assert.Same(Invalid, Assert.ThrowsAny<Exception>(() => FormParse.Date("03/09/2025", false, () => Invalid)));
    }

    [Fact]
    public void Date_IsLocalMidnight_OrTheLastTickOfTheSameDay()
    {
        var day = new DateTime(2025, 3, 9);

        var start = FormParse.Date("2025-03-09", false, () => Invalid)!.Value;
        // With true, 2025-03-09 becomes 2025-03-09 23:59:59.9999999, one tick before the next
        // midnight.
        var end = FormParse.Date("2025-03-09", true, () => Invalid)!.Value;

        Assert.Equal(day, start.DateTime);
        // The expected offset is the local zone's offset on that day, so the check still holds on
        // either side of a daylight-saving change.
        Assert.Equal(TimeZoneInfo.Local.GetUtcOffset(day), start.Offset);
        Assert.Equal(day.AddDays(1).AddTicks(-1), end.DateTime);
    }
}
