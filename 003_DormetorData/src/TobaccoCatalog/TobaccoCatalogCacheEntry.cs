/*
 * One cached tobacco product description, keyed by its UPC.
 */
namespace Dormetor.Data.TobaccoCatalog;

public sealed record TobaccoCatalogCacheEntry(
    string Upc,
    string Manufacturer,
    string Brand,
    string Description,
    string Category,
    string UnitOfMeasure);
