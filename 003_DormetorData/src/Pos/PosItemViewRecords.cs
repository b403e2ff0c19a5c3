/*
 * Small immutable records: an id-name catalog pair and an item lookup result.
 */
namespace Dormetor.Data.Pos;

public sealed record CatalogEntry(int Id, string Name);

public sealed record PosItemLookupResult(int Id, string Description, int? DepartmentID, int? CategoryID);
