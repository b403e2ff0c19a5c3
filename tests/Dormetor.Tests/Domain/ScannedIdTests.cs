/*
 * Checks AamvaIdScanParser, which reads holder details from the text of an ID card barcode scan,
 * and ScannedIdCustomerMatch, which decides what to do with a scanned ID given the customer at the
 * register. Values are found by their three-letter element codes, such as DCS for last name, DAC
 * for first name and DBB for date of birth. TryParseComplete lets a caller poll text that is still
 * arriving until both names and the date of birth are in.
 */
using Dormetor.Domain;
using Xunit;

namespace Dormetor.Tests.Domain;

public class ScannedIdTests
{
    /// <summary>
    /// After the header, each element sits on its own line; DADNONE yields no middle name, and the
    /// postal code carries trailing spaces.
    /// </summary>
    private const string Scan =
        "@\n\u001e\rANSI 636014090002DL00410278ZC03190008DLDAQd1234567\n" +
        "DCSSMITH\nDACJOHN\nDADNONE\nDBB01152000\nDBA20300115\nDAG123 MAIN ST\nDAISACRAMENTO\nDAJca\nDAK958221234  \n";

    [Fact]
    public void TryParse_ReadsTheKnownElements()
    {
        // Leading spaces before the scan are still accepted.
        Assert.True(AamvaIdScanParser.LooksLikeIdScan("  " + Scan));
        Assert.True(AamvaIdScanParser.TryParse(Scan, out var data, out var error));

        Assert.Null(error);
        Assert.Equal(("JOHN", null, "SMITH"), (data!.FirstName, data.MiddleName, data.LastName));
        Assert.Equal(new DateTime(2000, 1, 15), data.DateOfBirth);       // month first
        Assert.Equal(new DateTime(2030, 1, 15), data.ExpirationDate);    // year first
        // The postal code keeps only its first five digits: 958221234 with padding becomes 95822.
        Assert.Equal(("123 MAIN ST", "SACRAMENTO", "95822"), (data.Street, data.City, data.PostalCode));
        // The key is the state and the document number, both upper-cased and joined by a colon: ca
        // and d1234567 give CA:D1234567.
        Assert.Equal("CA:D1234567", data.DocumentKey);
    }

    [Fact]
    public void TryParse_EndsValuesAtTheNextCodeOrTruncationFlag()
    {
        // Without line breaks a value stops at the next code: DDE, the truncation flag, ends
        // SMITH. The seven-digit date and the two-digit postal code are too short to read, so both
        // come back null.
        Assert.True(AamvaIdScanParser.TryParse("DCSSMITHDDENDACJOHNDBB2000011DAK12", out var data, out _));

        Assert.Equal(("SMITH", "JOHN"), (data!.LastName, data.FirstName));
        Assert.Null(data.DateOfBirth);
        Assert.Null(data.PostalCode);
    }

    [Theory]
    [InlineData(" ", "Nothing was scanned.")]
    [InlineData("hello world", "Could not find")]
    public void TryParse_FailsWithAReason(string raw, string reason)
    {
        Assert.False(AamvaIdScanParser.TryParse(raw, out var data, out var error));
        Assert.Null(data);
        // Error messages are checked only by how they start.
        Assert.StartsWith(reason, error);
    }

    [Theory]
    [InlineData("@ANSI 636014090002DL0041027")]                   // too short
    [InlineData("@ 636014090002DL00410278ZC03190008DLDAQ")]        // no line break or ANSI header
    public void LooksLikeIdScan_RejectsOtherText(string text) =>
        Assert.False(AamvaIdScanParser.LooksLikeIdScan(text));

    [Theory]
    [InlineData("DCSSMITH\nDACJOHN\nDBB01152000\n", true)]
    [InlineData("DCSSMITH\nDACJOHN\nDBB0115200", false)]    // date of birth may still be arriving
    [InlineData("DCSSMITH\nDBB01152000\n", false)]          // no given name yet
    [InlineData("DCSSMITH\nDACJOHN\nDBBBAD\n", false)]      // date of birth unreadable
    public void TryParseComplete_WaitsForNamesAndDateOfBirth(string partial, bool complete)
    {
        // Incomplete input gives false and null data, never a partial result.
        Assert.Equal(complete, AamvaIdScanParser.TryParseComplete(partial, out var data));
        Assert.Equal(complete, data is not null);
    }

    /// <summary>
    /// Arguments: the current account, its last name, its document key, the account holding the
    /// scanned ID, and the scanned last name. No current account gives SignUp, or AttachHolder when
    /// a holder exists; a holder equal to the account ignoring case is AlreadyLinked, another
    /// holder BelongsToOther. With no holder, a document key on the account means a different ID;
    /// otherwise last names equal ignoring case and outer spaces link directly, and different or
    /// blank names need confirmation.
    /// </summary>
    [Theory]
    [InlineData(null, null, null, null, "Smith", ScannedIdAction.SignUp)]
    [InlineData(" ", "Jones", "CA:1", "H9", "Smith", ScannedIdAction.AttachHolder)]
    [InlineData("ab12", null, "CA:1", "AB12", "Smith", ScannedIdAction.AlreadyLinked)]
    [InlineData("A1", "Smith", null, "B2", "Smith", ScannedIdAction.BelongsToOther)]
    [InlineData("A1", "Smith", "CA:1", null, "Smith", ScannedIdAction.CurrentHasDifferentId)]
    [InlineData("A1", " smith", null, null, "SMITH ", ScannedIdAction.LinkToCurrent)]
    [InlineData("A1", "Jones", null, null, "Smith", ScannedIdAction.ConfirmLinkToCurrent)]
    [InlineData("A1", "", null, null, " ", ScannedIdAction.ConfirmLinkToCurrent)]
    public void Decide_PicksTheActionForTheScannedId(string? account, string? lastName, string? documentKey, string? holder, string? scannedLastName, ScannedIdAction expected) =>
        Assert.Equal(expected, ScannedIdCustomerMatch.Decide(account, lastName, documentKey, holder, scannedLastName));
}
