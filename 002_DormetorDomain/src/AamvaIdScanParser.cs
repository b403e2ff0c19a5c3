/*
 * Turns the text of a scanned ID barcode into a ScannedIdData by matching known three-letter
 * element codes and their values with one regex. LooksLikeIdScan is a quick shape check on raw
 * input, and TryParse fills whatever fields it finds. TryParseComplete is for a scan that may
 * still be arriving: it waits until the name and birth-date values are each followed by more text,
 * then calls TryParse.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Dormetor.Domain;

public static class AamvaIdScanParser
{
    /// <summary>
    /// Leading whitespace is ignored. After that, the text needs '@' as its first character, 30 or
    /// more characters, and a line break or "ANSI ".
    /// </summary>
    public static bool LooksLikeIdScan(string? text)
    {
        var trimmed = text?.TrimStart();
        return !string.IsNullOrEmpty(trimmed)
            && trimmed[0] == '@'
            && trimmed.Length >= 30
            && (trimmed.IndexOfAny(new[] { '\r', '\n' }) >= 0 || trimmed.Contains("ANSI "));
    }

    public static bool TryParse(string? rawScan, out ScannedIdData? data, out string? error)
    {
        data = null;
        error = null;

        if (string.IsNullOrWhiteSpace(rawScan))
        {
            error = "Nothing was scanned.";
            return false;
        }

        var matches = ElementRegex.Matches(rawScan);
        if (matches.Count == 0)
        {
            error = "Could not find any recognizable ID fields in the scan. This does not look like a driver's license/ID barcode.";
            return false;
        }

        string? state = null, licenseNo = null, middleName = null, lastName = null, firstName = null;
        string? addr1 = null, city = null, postal = null;
        DateTime? dob = null, expiration = null;

        // A later repeat of a code overwrites the earlier value. Empty values are skipped, so they
        // never clear a field. One match is enough to return true.
        foreach (Match m in matches)
        {
            var code = m.Groups["code"].Value;
            var val = m.Groups["value"].Value.Trim();
            if (val.Length == 0) continue;

            switch (code)
            {
                case "DCS": lastName = val; break;
                case "DAC": firstName = val; break;
                // "NONE" in any letter case means no middle name.
                case "DAD": middleName = string.Equals(val, "NONE", StringComparison.OrdinalIgnoreCase) ? null : val; break;
                case "DBB": dob = ParseAamvaDate(val); break;
                case "DBA": expiration = ParseAamvaDate(val); break;
                case "DAG": addr1 = val; break;
                case "DAI": city = val; break;
                case "DAJ": state = val; break;
                case "DAK": postal = NormalizePostalCode(val); break;
                case "DAQ": licenseNo = val; break;
            }
        }

        data = new ScannedIdData(firstName, middleName, lastName, dob, expiration,
            addr1, city, state, postal, licenseNo);
        return true;
    }

    public static bool TryParseComplete(string? partialScan, out ScannedIdData? data)
    {
        data = null;
        if (string.IsNullOrEmpty(partialScan))
        {
            return false;
        }
        var matches = ElementRegex.Matches(partialScan);
        bool hasFamilyName = false, hasGivenName = false, hasDob = false;
        foreach (Match m in matches)
        {
            // True when any text, such as a separator or the next code, follows this value, so the
            // value can't still be growing. A later repeat of the same code resets the flag.
            bool nextCodeStartsImmediately = m.Index + m.Length < partialScan.Length;
            var code = m.Groups["code"].Value;
            switch (code)
            {
                case "DCS":
                    hasFamilyName = nextCodeStartsImmediately;
                    break;
                case "DAC":
                    hasGivenName = nextCodeStartsImmediately;
                    break;
                case "DBB":
                    hasDob = nextCodeStartsImmediately;
                    break;
            }
        }
        if (!hasFamilyName || !hasGivenName || !hasDob)
        {
            return false;
        }
        // data is assigned only at the end of this chain, so it stays null unless TryParse
        // succeeds and yields a birth date.
        return TryParse(partialScan, out var parsed, out _)
            && parsed?.DateOfBirth is not null
            && (data = parsed) is not null;
    }

    private static readonly string[] KnownElementCodes =
        { "DCS", "DAC", "DAD", "DBB", "DBA", "DAG", "DAI", "DAJ", "DAK", "DAQ" };

    private static readonly Regex ElementRegex = new Regex(
        "(?<code>" + string.Join("|", KnownElementCodes) + ")" +
        "(?<value>.*?)" +
        "(?=(?:" + string.Join("|", KnownElementCodes) + ")" +
        @"|DD[EFG][NTU](?:(?:" + string.Join("|", KnownElementCodes) + @")|[\r\n\u001e\u001d]|$)" +
        @"|[\r\n\u001e\u001d]|$)",
        RegexOptions.Compiled);

    /// <summary>
    /// MMddyyyy is tried first and wins when both layouts fit. For example, "20240115" fails it
    /// (month 20) and parses as yyyyMMdd. If neither layout fits, the result is null.
    /// </summary>
    private static DateTime? ParseAamvaDate(string value)
    {
        if (DateTime.TryParseExact(value, "MMddyyyy", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var mmddyyyy))
        {
            return mmddyyyy;
        }

        if (DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var yyyymmdd))
        {
            return yyyymmdd;
        }

        return null;
    }

    private static readonly Regex Zip5Regex = new Regex(@"^\d{5}", RegexOptions.Compiled);

    /// <summary>
    /// "123456789" gives "12345"; fewer than five leading digits gives null.
    /// </summary>
    private static string? NormalizePostalCode(string value)
    {
        var match = Zip5Regex.Match(value.TrimStart());
        return match.Success ? match.Value : null;
    }
}
