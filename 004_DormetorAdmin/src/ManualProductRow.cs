/*
 * Holds one manually entered product: its UPC, department, category and description, plus an
 * optional parent product and quantity.
 */
namespace Dormetor.Admin
{
    public sealed class ManualProductRow
    {
        public string Upc { get; set; } = string.Empty;
        public int DepartmentId { get; set; }
        public string Description { get; set; } = string.Empty;
        public string DepartmentDisplay { get; set; } = string.Empty;
        /// <summary>
        /// A null CategoryId means the product has no category.
        /// </summary>
        public int? CategoryId { get; set; }
        public string CategoryDisplay { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string UnitOfMeasure { get; set; } = string.Empty;
        public decimal ConsumerUnitsPerUnit { get; set; }
        /// <summary>
        /// ParentUpc and ParentUnitQuantity are nullable, so a product can exist without any parent
        /// link.
        /// </summary>
        public string? ParentUpc { get; set; }
        public decimal? ParentUnitQuantity { get; set; }
        public string ParentDisplay { get; set; } = string.Empty;
    }
}
