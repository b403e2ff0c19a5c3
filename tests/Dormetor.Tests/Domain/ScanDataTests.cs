/*
 * Tests the weekly scan-data export. It covers date arithmetic on Sunday-to-Saturday weeks and the
 * pipe-delimited file written from enriched sale lines. The writer takes lines, store settings and
 * a week-ending Saturday. It produces a header of row count, unit total, sales total and provider
 * name, then one 45-field row per collapsed group, where lines of the same transaction and UPC
 * merge only when their unit prices also match.
 */
using Dormetor.Domain;
using Xunit;

namespace Dormetor.Tests.Domain;

public class ScanDataTests
{
    [Theory]
    [InlineData("2025-09-10", "2025-09-13")]   // Wednesday
    [InlineData("2025-09-13", "2025-09-13")]   // Saturday maps to itself
    [InlineData("2025-09-14", "2025-09-20")]   // Sunday starts a new week
    public void WeekEnding_IsTheSaturdayEndingTheWeek(string date, string expected) =>
        Assert.Equal(DateTime.Parse(expected), AgdcWeek.WeekEnding(DateTime.Parse(date).AddHours(15)));

    [Fact]
    public void AgdcWeek_DatesAndUploadabilityFollowTheLastCompletedWeek()
    {
        var saturday = new DateTime(2025, 9, 13);
        // A Saturday still belongs to its own week, so the last completed week seen from 13
        // September ends on the 6th; the auto upload and the deadline fall on the Monday and
        // Tuesday after the given week ending.
        Assert.Equal(new DateTime(2025, 9, 6), AgdcWeek.MostRecentCompleted(saturday));
        Assert.Equal(new DateTime(2025, 9, 15), AgdcWeek.AutoUploadDate(saturday));
        Assert.Equal(new DateTime(2025, 9, 16), AgdcWeek.SubmissionDeadline(saturday));

        var today = new DateTime(2025, 9, 16);
        Assert.True(AgdcWeek.IsUploadable(saturday, today));
        Assert.False(AgdcWeek.IsUploadable(new DateTime(2025, 9, 20), today));   // the current week
        Assert.False(AgdcWeek.IsUploadable(new DateTime(2025, 9, 12), today));   // not a Saturday
    }

    /// <summary>
    /// The provider name contains the field delimiter, and the header shows it with a space in its
    /// place; the last value, 555, appears zero-padded to twelve digits on rows that carry loyalty.
    /// </summary>
    private static readonly ScanDataSettings Settings = new(
        "RCN1", "S01", "Main St Store", "1 Main St", "Springfield", "IL", "62701-1234", "5551234567",
        "Provider|X", "sftp.invalid", "user", false, "555");

    /// <summary>
    /// The price argument is the line total, not a unit price: 10.00 for two units and 5.00 for one
    /// share a unit price of 5.00, which lets them merge.
    /// </summary>
    private static ScanDataEnrichedLine Line(int txn, string upc, decimal qty, decimal price, decimal? mpg = null, decimal? loyalty = null,
        string description = "Marlboro Red Box 20") =>
        new(Guid.NewGuid(), txn, new DateTime(2025, 9, 10), new TimeSpan(14, 5, 9), upc, qty, price, mpg, loyalty, "L123",
            "SKU1", description, "PACK", 1m, "PM USA", "CIG");

    /// <summary>
    /// Skips the header, drops the empty entry after the final newline and splits each row on the
    /// pipe.
    /// </summary>
    private static string[][] Rows(string file) =>
        file.Split('\n').Skip(1).Where(r => r.Length > 0).Select(r => r.Split('|')).ToArray();

    [Fact]
    public void Build_WritesSummaryThenOne45FieldRowPerCollapsedLine()
    {
        var lines = new[]
        {
            Line(7, "12345", 2m, 10m, mpg: 1m, loyalty: 0.5m, description: "A very long product description over 31"),
            Line(7, "12345", 1m, 5m, mpg: 0.5m, loyalty: 0.25m),
            Line(8, "012345678905", 1m, 6m, mpg: 1m),
        };

        var file = ScanDataFileWriter.Build(lines, Settings, new DateTime(2025, 9, 13));

        // Two rows, 3 + 1 units, and 10 + 5 + 6 = 21.00 in sales.
        Assert.StartsWith("2|4|21.00|Provider X\n", file);
        Assert.EndsWith("\n", file);
        var rows = Rows(file);
        Assert.All(rows, r => Assert.Equal(45, r.Length));
        var merged = rows[0];
        Assert.Equal(new[] { "RCN1", "20250913", "20250910", "14:05:09", "7" }, merged[..5]);
        // The UPC is left-padded with zeros to 12 digits, and the description is cut to its first
        // 31 characters, taken from the first merged line.
        Assert.Equal(("000000012345", "A very long product description"), (merged[14], merged[15]));
        // Sold units and their equivalents are both 3 because the packing quantity is 1. The
        // multipack discounts 1 + 0.5, the loyalty amounts 0.5 + 0.25 and the line totals 10 + 5
        // are each summed.
        Assert.Equal(new[] { "3", "3", "Y", "3", "1.50" }, merged[17..22]);
        Assert.Equal(new[] { "000000000555", "0.75", "15.00" }, merged[28..31]);
        Assert.Equal("L123", merged[36]);
        // A single unit with a multipack discount is not flagged, and no loyalty leaves the promotion blank.
        Assert.Equal(new[] { "N", "", "" }, rows[1][19..22]);
        Assert.Equal(new[] { "", "", "6.00" }, rows[1][28..31]);
    }

    [Fact]
    public void Build_KeepsLinesWithDifferentUnitPricesApart_AndFallsBackToStoreName()
    {
        var file = ScanDataFileWriter.Build(new[] { Line(7, "1", 1m, 5m), Line(7, "1", 1m, 4m) }, Settings with { ProviderName = null! }, new DateTime(2025, 9, 13));

        // The two lines differ only in unit price, so they stay as two rows; with no provider name
        // the store name goes into the header.
        Assert.StartsWith("2|2|9.00|Main St Store\n", file);
        // An empty week still produces a header with zero counts and no rows.
        Assert.Equal("0|0|0.00|Provider X\n", ScanDataFileWriter.Build(Array.Empty<ScanDataEnrichedLine>(), Settings, new DateTime(2025, 9, 13)));
        // A return counts negative in both sold units and sold ECUs.
        var returned = Rows(ScanDataFileWriter.Build(new[] { Line(9, "1", -2m, 5m) }, Settings, new DateTime(2025, 9, 13)))[0];
        Assert.Equal(new[] { "-2", "-2" }, returned[17..19]);
    }
}
