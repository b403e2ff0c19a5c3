/*
 * Builds display strings from ScannedIdData through a shared Join that trims parts and drops blank
 * ones, so missing fields leave no stray separators.
 */
using System;
using System.Globalization;

namespace Dormetor.Domain
{
    /// <summary>
    /// Formats scanned-ID fields for display.
    /// </summary>
    public static class ScannedIdDisplay
    {
        /// <summary>
        /// The middle name is left out.
        /// </summary>
        public static string FullName(ScannedIdData data)
            => Join(" ", data.FirstName, data.LastName);

        public static string BornLine(ScannedIdData data, DateTimeOffset asOf)
        {
            if (data.DateOfBirth is not { } dob)
                return string.Empty;

            // The date uses a fixed MM/dd/yyyy pattern whatever the culture, and the age is
            // computed at asOf by AgeVerification.ComputeAge.
            return $"Born {dob.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)} · age {AgeVerification.ComputeAge(dob, asOf)}";
        }

        /// <summary>
        /// City, state and postal code are joined by spaces first, then comma-joined with the
        /// street: no street with "Austin" and "TX" gives "Austin TX".
        /// </summary>
        public static string AddressLine(ScannedIdData data)
            => Join(", ", data.Street, Join(" ", data.City, data.State, data.PostalCode));

        private static string Join(string separator, params string[] parts)
        {
            // Drop null/empty/whitespace-only parts so we never emit a doubled
            // separator or a leading one.
            var kept = new System.Collections.Generic.List<string>();
            foreach (var p in parts)
            {
                if (!string.IsNullOrWhiteSpace(p))
                    kept.Add(p.Trim());
            }
            return string.Join(separator, kept);
        }
    }
}
