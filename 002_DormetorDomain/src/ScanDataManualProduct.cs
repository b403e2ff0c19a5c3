/*
 * Holds one manually entered product line as an immutable record. It also offers a static check of
 * the UPC, description and department inputs that returns every failed rule as a message instead
 * of throwing.
 */
using System;
using System.Collections.Generic;

namespace Dormetor.Domain
{
    /// <summary>
    /// A single product line of a manually-entered Scan Data document.
    /// </summary>
    public sealed record ScanDataManualProduct(
        string Upc,
        string Description,
        int DepartmentId,
        int? CategoryId,
        string Manufacturer,
        string UnitOfMeasure,
        decimal ConsumerUnitsPerUnit,
        string? ParentUpc,
        decimal? ParentUnitQuantity,
        DateTime CreatedAtUtc,
        DateTime UpdatedAtUtc)
    {
        /// <summary>
        /// Field-level rules only.
        /// </summary>
        public static IReadOnlyList<string> Validate(string upc, string description, int? departmentId)
        {
            var errors = new List<string>();

            if (string.IsNullOrWhiteSpace(upc))
            {
                errors.Add("UPC is required.");
            }

            if (string.IsNullOrWhiteSpace(description))
            {
                errors.Add("Description is required.");
            }
            else if (description.Length > ScanDataFileWriter.MaxSkuDescriptionLength)
            {
                // Checked only when the description is not blank, so this field yields at most one
                // message. The limit is ScanDataFileWriter.MaxSkuDescriptionLength.
                errors.Add(
                    $"Description must be 31 characters or fewer (AGDC field 16 limit) - currently {description.Length}.");
            }

            // Nullable here, unlike the record's int DepartmentId, so that a missing choice can be
            // reported.
            if (departmentId is null)
            {
                errors.Add("Department is required.");
            }

            // An empty list means all three rules passed.
            return errors;
        }
    }
}
