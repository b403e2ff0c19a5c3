/*
 * Reads and writes the TobaccoCatalogCache table, which holds product details keyed by UPC.
 * Lookups split the UPC list into batches and collect every hit into one dictionary. Writes upsert
 * one row at a time and stamp each with the current UTC time.
 */
using System;
using System.Collections.Generic;
using Dapper;
using Microsoft.Data.SqlClient;
using Dormetor.Data;

namespace Dormetor.Data.TobaccoCatalog;

public sealed class TobaccoCatalogCacheRepository
{
    private readonly string _connectionString;

    /// <summary>
    /// Inserts a new UPC or overwrites every field of an existing one. HOLDLOCK stops two writers
    /// of the same new UPC from both inserting.
    /// </summary>
    private const string UpsertSql =
        """
        MERGE TobaccoCatalogCache WITH (HOLDLOCK) AS target
          USING (SELECT @Upc AS Upc) AS source
          ON target.Upc = source.Upc
          WHEN MATCHED THEN UPDATE SET
              Manufacturer = @Manufacturer, Brand = @Brand, Description = @Description,
              Category = @Category, UnitOfMeasure = @UnitOfMeasure, CachedAtUtc = @CachedAtUtc
          WHEN NOT MATCHED THEN INSERT (Upc, Manufacturer, Brand, Description, Category, UnitOfMeasure, CachedAtUtc)
          VALUES (@Upc, @Manufacturer, @Brand, @Description, @Category, @UnitOfMeasure, @CachedAtUtc);
        """;

    public TobaccoCatalogCacheRepository(string connectionString)
        => _connectionString = connectionString;

    /// <summary>
    /// UPCs with no cached row are absent from the result. An empty input returns an empty map
    /// without opening a connection.
    /// </summary>
    public IReadOnlyDictionary<string, TobaccoCatalogCacheEntry> GetByUpcs(IReadOnlyList<string> upcs)
    {
        var map = new Dictionary<string, TobaccoCatalogCacheEntry>();
        if (upcs.Count == 0)
            return map;

        using var conn = new SqlConnection(_connectionString);
        // Batches of at most 900 keep each query under SQL Server's parameter limit; e.g. 2,000
        // UPCs run as queries of 900, 900 and 200.
        foreach (var batch in SqlParameterBatch.Batches(upcs))
        {
            // Dapper expands IN @upcs into one parameter per list element.
            var rows = conn.Query<TobaccoCatalogCacheEntry>(
                "SELECT Upc, Manufacturer, Brand, Description, Category, UnitOfMeasure FROM TobaccoCatalogCache WHERE Upc IN @upcs",
                new { upcs = batch });
            // Assigning through the indexer means a UPC seen twice just overwrites its entry
            // instead of throwing.
            foreach (var row in rows)
                map[row.Upc] = row;
        }

        return map;
    }

    public void Upsert(TobaccoCatalogCacheEntry entry)
    {
        using var conn = new SqlConnection(_connectionString);
        conn.Execute(UpsertSql, ToParameters(entry));
    }

    public void UpsertMany(IReadOnlyList<TobaccoCatalogCacheEntry> entries)
    {
        if (entries.Count == 0)
            return;

        using var conn = new SqlConnection(_connectionString);
        // Each entry is a separate statement on one connection with no transaction, so a failure
        // partway leaves the earlier entries written.
        foreach (var entry in entries)
            conn.Execute(UpsertSql, ToParameters(entry));
    }

    /// <summary>
    /// CachedAtUtc is taken when each entry's parameters are built, so entries in one UpsertMany
    /// call get slightly different timestamps.
    /// </summary>
    private static object ToParameters(TobaccoCatalogCacheEntry entry) => new
    {
        entry.Upc,
        entry.Manufacturer,
        entry.Brand,
        entry.Description,
        entry.Category,
        entry.UnitOfMeasure,
        CachedAtUtc = DateTime.UtcNow
    };
}
