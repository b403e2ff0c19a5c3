/*
 * Converts form text-box strings into typed values: blank or whitespace input gives null, and
 * unparseable input throws the exception built by the caller's factory. Number and date parsing
 * uses the invariant culture.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Dormetor.Domain;

namespace Dormetor.Admin
{
    internal static class FormParse
    {
        /// <summary>
        /// Empty and whitespace-only pieces are dropped, so " a, ,b " gives ["a", "b"].
        /// </summary>
        public static string[] SplitIds(string text) =>
            text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        public static decimal? Decimal(string text, Func<Exception> invalid)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // NumberStyles.Number accepts a sign, thousands commas and a decimal point, so
            // "1,234.50" parses as 1234.50.
            if (!decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var v))
                throw invalid();
            return v;
        }

        public static int? Int(string text, Func<Exception> invalid)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
                throw invalid();
            return v;
        }

        public static DateTimeOffset? Date(string text, bool endOfDay, Func<Exception> invalid)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            if (!DateTime.TryParseExact(text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                throw invalid();
            var o = new DateTimeOffset(d, TimeZoneInfo.Local.GetUtcOffset(d));
            // The offset is the local zone's offset for that date. End of day is the next midnight
            // minus one tick (23:59:59.9999999), and it keeps the offset computed for the start of
            // the day.
            return endOfDay ? o.AddDays(1).AddTicks(-1) : o;
        }
    }
}
