/*
 * Turns enriched scan lines into one pipe-delimited text file: a summary header line followed by a
 * 45-field data row per line. Build first merges duplicate sale lines with Collapse, then feeds
 * that same collapsed list to both BuildSummaryLine and BuildDataRow, so header totals match the
 * rows below. Every number and date is formatted with the invariant culture. FormatText strips
 * pipes and line breaks from free text so no value can shift fields or split a row.
 */
using System.Globalization;
using System.Text;

namespace Dormetor.Domain;

public static class ScanDataFileWriter
{
    /// <summary>
    /// The string form is used for string.Join and the char form for Replace in FormatText; both
    /// must stay the same character.
    /// </summary>
    private const string Delimiter = "|";
    private const char DelimiterChar = '|';
    /// <summary>
    /// Only a line feed, with no carriage return, is written, and one also follows the last row, so
    /// the file ends with a newline.
    /// </summary>
    private const string LineBreak = "\n";

    /// <summary>
    /// Maximum length of the SKU description field; longer descriptions are truncated.
    /// </summary>
    public const int MaxSkuDescriptionLength = 31;

    /// <summary>
    /// Builds the full scan-data file: line 1 is the summary header, the following lines
    /// are one data row per collapsed line.
    /// </summary>
    public static string Build(IReadOnlyList<ScanDataEnrichedLine> lines, ScanDataSettings settings, DateTime weekEndingDate)
    {
        // Collapsing happens before anything is formatted so the header's item count and totals
        // describe the rows actually written.
        var collapsed = Collapse(lines);

        var dataRows = collapsed.Select(l => BuildDataRow(l, settings, weekEndingDate)).ToList();

        var sb = new StringBuilder();
        sb.Append(BuildSummaryLine(collapsed, settings)).Append(LineBreak);
        foreach (var row in dataRows)
            sb.Append(row).Append(LineBreak);
        return sb.ToString();
    }

    /// <summary>
    /// Merges enriched lines that share a transaction number, UPC, unit price and per-unit
    /// discounts into one, summing quantity, price and discounts. Discount amounts stay
    /// null when no constituent line had one.
    /// </summary>
    private static IReadOnlyList<ScanDataEnrichedLine> Collapse(IReadOnlyList<ScanDataEnrichedLine> lines)
    {
        // Anonymous-type keys compare every member by value. Unit values are rounded to four
        // decimals so the same price splits alike: qty 1 at 5.99 and qty 2 at 11.98 both give 5.99
        // and merge into qty 3 at 17.97. Zero-quantity lines use 0 for all three unit values,
        // which avoids dividing by zero.
        var grouped = lines.GroupBy(l => new
        {
            l.TransactionNumber,
            l.Upc,
            UnitPrice = l.QuantitySold == 0 ? 0m : Math.Round(l.FinalSalesPrice / l.QuantitySold, 4),
            MpgUnitDiscount = l.QuantitySold == 0 ? 0m : Math.Round((l.MultipackDiscountAmount ?? 0m) / l.QuantitySold, 4),
            LoyaltyUnitShare = l.QuantitySold == 0 ? 0m : Math.Round((l.LoyaltyDiscountAmount ?? 0m) / l.QuantitySold, 4),
        });

        var result = new List<ScanDataEnrichedLine>();
        foreach (var group in grouped)
        {
            // Fields that are not summed, such as Id, dates, SKU metadata, LoyaltyId and promotion
            // code, come from the group's first line; other lines' values for them are dropped.
            var first = group.First();
            result.Add(first with
            {
                QuantitySold = group.Sum(g => g.QuantitySold),
                FinalSalesPrice = group.Sum(g => g.FinalSalesPrice),
                MultipackDiscountAmount = group.Any(g => g.MultipackDiscountAmount.HasValue)
                    ? group.Sum(g => g.MultipackDiscountAmount ?? 0m)
                    : null,
                LoyaltyDiscountAmount = group.Any(g => g.LoyaltyDiscountAmount.HasValue)
                    ? group.Sum(g => g.LoyaltyDiscountAmount ?? 0m)
                    : null,
            });
        }

        // GroupBy yields groups in order of each key's first appearance, so output rows keep input
        // order.
        return result;
    }

    private static string BuildSummaryLine(IReadOnlyList<ScanDataEnrichedLine> collapsedLines, ScanDataSettings settings)
    {
        // This counts collapsed rows, not the raw enriched lines passed to Build.
        var totalItems = collapsedLines.Count;
        var totalQty = collapsedLines.Sum(l => l.QuantitySold);
        var totalAmount = collapsedLines.Sum(l => l.FinalSalesPrice);
        // The provider name falls back to the store name, then to an empty field, and is cut to 50
        // characters.
        var providerName = FormatText(settings.ProviderName ?? settings.StoreName ?? string.Empty, maxLength: 50);

        return string.Join(Delimiter,
            totalItems.ToString(CultureInfo.InvariantCulture),
            FormatQuantity(totalQty),
            FormatMoney(totalAmount),
            providerName);
    }

    private static string BuildDataRow(ScanDataEnrichedLine line, ScanDataSettings settings, DateTime weekEndingDate)
    {
        // A null discount fails the pattern, so this needs a positive multipack amount and more
        // than one unit; a one-unit line with a discount gets flag N and empty fields 21 and 22.
        var hasMpg = line.MultipackDiscountAmount is > 0m && line.QuantitySold > 1m;
        // Unlike the multipack check, any positive loyalty amount counts, whatever the quantity.
        var hasLoyalty = line.LoyaltyDiscountAmount is > 0m;

        // Position defines meaning, so every blank slot must stay to keep later fields at their
        // numbers. Field 29 also goes through NormalizeUpc, so an all-digit promotion code shorter
        // than 12 characters is zero-padded like a UPC.
        var fields = new[]
        {
            FormatText(settings.RetailControlNumber),                                      // 1  Retail-to-Wholesale Control Number
            weekEndingDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture),             // 2  Week Ending Date
            line.TransactionDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture),       // 3  Transaction Date
            line.TransactionTime.ToString("hh\\:mm\\:ss", CultureInfo.InvariantCulture),   // 4  Transaction Time
            line.TransactionNumber.ToString(CultureInfo.InvariantCulture),                 // 5  Transaction Number
            FormatText(settings.StoreNumber),                                              // 6  Store Number
            FormatText(settings.StoreName),                                                // 7  Store Name
            FormatText(settings.StoreAddress),                                             // 8  Address
            FormatText(settings.StoreCity),                                                // 9  City
            FormatText(settings.StoreState),                                               // 10 State
            FormatText(settings.StoreZip4),                                                // 11 Zip +4
            FormatText(line.Category),                                                     // 12 Brand
            FormatText(line.Manufacturer),                                                 // 13 Brand Family
            FormatText(line.SkuCode),                                                      // 14 SKU Number
            FormatText(NormalizeUpc(line.Upc)),                                            // 15 UPC Number
            FormatText(line.SkuDescription, maxLength: MaxSkuDescriptionLength),           // 16 SKU Description
            FormatText(line.UnitOfMeasure),                                                // 17 Unit Of Measure
            FormatQuantity(line.QuantitySold),                                             // 18 Sold Units
            FormatQuantity(line.QuantitySold * line.ConsumerUnitsPerUnit),                 // 19 Sold ECUs
            hasMpg ? "Y" : "N",                                                            // 20 MPG Flag
            hasMpg ? FormatQuantity(line.QuantitySold) : string.Empty,                     // 21 MPG Sold Units
            hasMpg ? FormatMoney(line.MultipackDiscountAmount) : string.Empty,             // 22 MPG Amount
            string.Empty,                                                                  // 23
            string.Empty,                                                                  // 24
            string.Empty,                                                                  // 25
            string.Empty,                                                                  // 26
            string.Empty,                                                                  // 27
            string.Empty,                                                                  // 28
            hasLoyalty
                ? FormatText(NormalizeUpc(line.LoyaltyPromotionCode ?? settings.LoyaltyPromotionCode ?? string.Empty))
                : string.Empty,                                                            // 29 Retailer Promotion Code
            hasLoyalty ? FormatMoney(line.LoyaltyDiscountAmount) : string.Empty,           // 30 Retailer Promotion Amount
            FormatMoney(line.FinalSalesPrice),                                             // 31 Extended Price Amount
            FormatText(settings.StoreTelephone),                                           // 32 Customer Service Telephone
            string.Empty,                                                                  // 33
            string.Empty,                                                                  // 34
            string.Empty,                                                                  // 35
            string.Empty,                                                                  // 36
            FormatText(line.LoyaltyId),                                                    // 37 Store Loyalty Code
            string.Empty,                                                                  // 38
            string.Empty,                                                                  // 39
            string.Empty,                                                                  // 40
            string.Empty,                                                                  // 41
            string.Empty,                                                                  // 42
            string.Empty,                                                                  // 43
            string.Empty,                                                                  // 44
            string.Empty,                                                                  // 45
        };

        return string.Join(Delimiter, fields);
    }

    /// <summary>
    /// A null amount yields an empty field; otherwise two decimals, so 3.5 becomes "3.50".
    /// </summary>
    private static string FormatMoney(decimal? value) => value?.ToString("F2", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Keeps up to four decimals and drops trailing zeros: 2.5000 becomes "2.5" and 3 becomes "3".
    /// </summary>
    private static string FormatQuantity(decimal value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    private static string FormatText(string? value, int? maxLength = null)
    {
        // Null or empty values, such as unset optional settings, become empty fields.
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        // Trimming happens before truncation, so a value cut at the limit can still end in a
        // space.
        var clean = value.Replace(DelimiterChar, ' ').Replace("\r", " ").Replace("\n", " ").Trim();
        return maxLength.HasValue && clean.Length > maxLength.Value
            ? clean.Substring(0, maxLength.Value)
            : clean;
    }

    /// <summary>
    /// Left-pads a digit-only UPC shorter than 12 characters with zeros to the 12-digit
    /// UPC-A width; any other value is returned unchanged.
    /// </summary>
    private static string NormalizeUpc(string upc)
    {
        // Values already 12 or more characters long or holding any non-digit pass through, so a
        // 13-digit code is unchanged while "12345678901" becomes "012345678901".
        if (upc.Length >= 12 || !upc.All(char.IsDigit))
            return upc;

        return upc.PadLeft(12, '0');
    }
}
