/*
 * Holds a product packing's UPC, unit of measure and optional conversion factor.
 */
namespace Dormetor.Data.Talrizo
{
    public sealed record TalrizoPackingDto(string UPC, string UOM, decimal? ConversionFactor = null);
}
