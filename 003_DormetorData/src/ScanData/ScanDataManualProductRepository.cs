/*
 * Reads and writes per-UPC product rows in the ScanDataManualProduct table with Dapper, opening a
 * fresh SqlConnection for each call. GetAll lists every row sorted by UPC, and GetByUpcs fetches
 * only the rows for a given set of UPCs. Upsert inserts or replaces one row keyed by UPC, and
 * Remove deletes one. No state is kept between calls beyond the connection string, so the methods
 * may be called in any order.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Dormetor.Domain;

namespace Dormetor.Data.ScanData;

public sealed class ScanDataManualProductRepository
{
    private readonly string _connectionString;

    public ScanDataManualProductRepository(string connectionString)
    {
        _connectionString = connectionString;
    }

    public IReadOnlyList<ScanDataManualProduct> GetAll()
    {
        using var connection = new SqlConnection(_connectionString);
        return connection.Query<ScanDataManualProduct>(
            """
            SELECT Upc, Description, DepartmentId, CategoryId, Manufacturer, UnitOfMeasure, ConsumerUnitsPerUnit,
                     ParentUpc, ParentUnitQuantity, CreatedAtUtc, UpdatedAtUtc
              FROM ScanDataManualProduct
              ORDER BY Upc
            """).ToList();
    }

    /// <summary>
    /// Looks up override rows for a batch of UPCs. Returns a dictionary keyed by UPC (case-insensitive);
    /// UPCs with no override are absent.
    /// </summary>
    public IReadOnlyDictionary<string, ScanDataManualProduct> GetByUpcs(IReadOnlyList<string> upcs)
    {
        // Keys ignore case, so a lookup with a UPC in different letter case still finds the row.
        // An empty input returns the empty dictionary without opening a connection.
        var result = new Dictionary<string, ScanDataManualProduct>(StringComparer.OrdinalIgnoreCase);
        if (upcs.Count == 0) return result;

        using var connection = new SqlConnection(_connectionString);
        // Runs one query per batch from SqlParameterBatch.Batches, and Dapper expands @upcs into
        // one parameter per UPC in that batch. Rows from all batches land in one dictionary; if
        // two rows share a UPC ignoring case, the later one wins.
        foreach (var batch in SqlParameterBatch.Batches(upcs))
        {
            foreach (var row in connection.Query<ScanDataManualProduct>(
                         """
                         SELECT Upc, Description, DepartmentId, CategoryId, Manufacturer, UnitOfMeasure, ConsumerUnitsPerUnit,
                                  ParentUpc, ParentUnitQuantity, CreatedAtUtc, UpdatedAtUtc
                           FROM ScanDataManualProduct
                           WHERE Upc IN @upcs
                         """, new { upcs = batch }))
            {
                result[row.Upc] = row;
            }
        }

        return result;
    }

    public void Upsert(ScanDataManualProduct product)
    {
        using var connection = new SqlConnection(_connectionString);
        // HOLDLOCK keeps the match test and the insert or update as one unit, so two concurrent
        // saves of a new UPC cannot both insert. On update, CreatedAtUtc keeps its stored value
        // and only UpdatedAtUtc changes, so the product's CreatedAtUtc is used only for new rows.
        connection.Execute(
            """
            MERGE ScanDataManualProduct WITH (HOLDLOCK) AS target
              USING (SELECT @Upc AS Upc) AS source
              ON target.Upc = source.Upc
              WHEN MATCHED THEN UPDATE SET
                  Description = @Description, DepartmentId = @DepartmentId, CategoryId = @CategoryId,
                  Manufacturer = @Manufacturer, UnitOfMeasure = @UnitOfMeasure, ConsumerUnitsPerUnit = @ConsumerUnitsPerUnit,
                  ParentUpc = @ParentUpc, ParentUnitQuantity = @ParentUnitQuantity, UpdatedAtUtc = @UpdatedAtUtc
              WHEN NOT MATCHED THEN INSERT
                  (Upc, Description, DepartmentId, CategoryId, Manufacturer, UnitOfMeasure, ConsumerUnitsPerUnit,
                   ParentUpc, ParentUnitQuantity, CreatedAtUtc, UpdatedAtUtc)
                  VALUES
                  (@Upc, @Description, @DepartmentId, @CategoryId, @Manufacturer, @UnitOfMeasure, @ConsumerUnitsPerUnit,
                   @ParentUpc, @ParentUnitQuantity, @CreatedAtUtc, @UpdatedAtUtc);
            """,
            product);
    }

    public void Remove(string upc)
    {
        using var connection = new SqlConnection(_connectionString);
        // Deleting a UPC that has no row affects nothing and raises no error.
        connection.Execute("DELETE FROM ScanDataManualProduct WHERE Upc = @upc", new { upc });
    }
}
