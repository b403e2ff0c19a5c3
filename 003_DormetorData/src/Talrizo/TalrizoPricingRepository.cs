/*
 * Keeps a SQL Server cache of pricing rows keyed by UPC, using Dapper calls that each open a
 * short-lived connection from the stored connection string. SaveSnapshot upserts rows such as
 * those built by TalrizoPricingMapper.MapToRows, refreshing the pulled data but keeping the
 * ManualPrice and PostedToItemAt values set through SaveManualPrice and MarkPosted. GetAll reads
 * every row back through the private Row class and converts each one to the record.
 * MarkAllReviewed clears the change flag and summary across the whole table.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Dormetor.Data.Talrizo
{
    public sealed class TalrizoPricingRepository
    {
        private readonly string _connectionString;

        public TalrizoPricingRepository(string connectionString) => _connectionString = connectionString;

        /// <summary>
        /// Writes every row in one transaction, so a failure on any row leaves the table as it was:
        /// disposing an uncommitted transaction rolls it back. An empty list commits without
        /// writing anything.
        /// </summary>
        public void SaveSnapshot(IReadOnlyList<TalrizoPricingCacheRow> rows)
        {
            using var conn = new SqlConnection(_connectionString);
            conn.Open();
            // Serializable isolation together with HOLDLOCK in the MERGE makes the existence check
            // and the following insert or update atomic against concurrent writers of the same
            // UPC.
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);

            foreach (var row in rows)
            {
                // The match is on Upc alone. An existing row keeps its Id, ManualPrice and
                // PostedToItemAt, and a new row gets NULL for both of those columns. A later row
                // with the same Upc in this list overwrites the earlier one. ManualPrice and
                // PostedToItemAt are missing from the parameter object because the SQL never binds
                // them.
                conn.Execute("""
                  MERGE TalrizoPricingCache WITH (HOLDLOCK) AS target
                  USING (SELECT @Upc AS Upc) AS source
                  ON target.Upc = source.Upc
                  WHEN MATCHED THEN UPDATE SET
                      Rcn = @Rcn, SkuGuid = @SkuGuid, SkuName = @SkuName, Brand = @Brand, Uom = @Uom,
                      CycleCode = @CycleCode, Msrp = @Msrp, MultipackAmount = @MultipackAmount,
                      MultipackMinQty = @MultipackMinQty, MultipackQuantityIncrement = @MultipackQuantityIncrement,
                      MultipackMaxQty = @MultipackMaxQty, MultipackMaxAmount = @MultipackMaxAmount,
                      LoyaltyAmount = @LoyaltyAmount, LoyaltyMinQty = @LoyaltyMinQty, PulledAt = @PulledAt,
                      HasUnreviewedChange = @HasUnreviewedChange, ChangeSummary = @ChangeSummary, ConversionFactor = @ConversionFactor,
                      OperatingCompany = @OperatingCompany, LoyaltyPromotionCode = @LoyaltyPromotionCode,
                      ParentUpc = @ParentUpc, ChildQuantity = @ChildQuantity
                  WHEN NOT MATCHED THEN INSERT
                      (Id, Rcn, SkuGuid, SkuName, Brand, Upc, Uom, CycleCode, Msrp, ManualPrice,
                       MultipackAmount, MultipackMinQty, MultipackQuantityIncrement, MultipackMaxQty, MultipackMaxAmount, LoyaltyAmount, LoyaltyMinQty,
                       PulledAt, PostedToItemAt, HasUnreviewedChange, ChangeSummary, ConversionFactor, OperatingCompany, LoyaltyPromotionCode,
                       ParentUpc, ChildQuantity)
                  VALUES
                      (@Id, @Rcn, @SkuGuid, @SkuName, @Brand, @Upc, @Uom, @CycleCode, @Msrp, NULL,
                       @MultipackAmount, @MultipackMinQty, @MultipackQuantityIncrement, @MultipackMaxQty, @MultipackMaxAmount, @LoyaltyAmount, @LoyaltyMinQty,
                       @PulledAt, NULL, @HasUnreviewedChange, @ChangeSummary, @ConversionFactor, @OperatingCompany, @LoyaltyPromotionCode,
                       @ParentUpc, @ChildQuantity);
                  """, new
                {
                    row.Id, row.Rcn, row.SkuGuid, row.SkuName, row.Brand, row.Upc, row.Uom, row.CycleCode, row.Msrp,
                    row.MultipackAmount, row.MultipackMinQty, row.MultipackQuantityIncrement,
                    row.MultipackMaxQty, row.MultipackMaxAmount,
                    row.LoyaltyAmount, row.LoyaltyMinQty,
                    row.PulledAt, row.HasUnreviewedChange, row.ChangeSummary, row.ConversionFactor,
                    row.OperatingCompany, row.LoyaltyPromotionCode,
                    row.ParentUpc, row.ChildQuantity
                }, transaction: tx);
            }

            // Only this commit makes the MERGEs permanent; leaving the method without it discards
            // them all.
            tx.Commit();
        }

        public IReadOnlyList<TalrizoPricingCacheRow> GetAll()
        {
            using var conn = new SqlConnection(_connectionString);
            // Dapper opens the closed connection for the query and fills Row properties by column
            // name. A renamed column therefore needs a matching Row property.
            return conn.Query<Row>("SELECT * FROM TalrizoPricingCache ORDER BY Brand, SkuName, Upc")
                .Select(Map)
                .ToList();
        }

        /// <summary>
        /// Sets the manual price for the UPC, or clears it when given null. An unknown UPC updates
        /// nothing, and SaveSnapshot never overwrites this column.
        /// </summary>
        public void SaveManualPrice(string upc, decimal? manualPrice)
        {
            using var conn = new SqlConnection(_connectionString);
            conn.Execute("UPDATE TalrizoPricingCache SET ManualPrice = @manualPrice WHERE Upc = @upc",
                new { upc, manualPrice });
        }

        /// <summary>
        /// Records when the row was posted. The snapshot upsert leaves this value in place.
        /// </summary>
        public void MarkPosted(string upc, DateTime postedAt)
        {
            using var conn = new SqlConnection(_connectionString);
            conn.Execute("UPDATE TalrizoPricingCache SET PostedToItemAt = @postedAt WHERE Upc = @upc",
                new { upc, postedAt });
        }

        /// <summary>
        /// Resets every flagged row in one statement. Rows built by MapToRows are written with
        /// HasUnreviewedChange false and ChangeSummary null anyway.
        /// </summary>
        public void MarkAllReviewed()
        {
            using var conn = new SqlConnection(_connectionString);
            conn.Execute("UPDATE TalrizoPricingCache SET HasUnreviewedChange = 0, ChangeSummary = NULL WHERE HasUnreviewedChange = 1");
        }

        /// <summary>
        /// Uses positional arguments, so this order must follow the record constructor's parameter
        /// order. Swapping two of the same-typed decimal columns would still compile and would put
        /// values in the wrong fields.
        /// </summary>
        private static TalrizoPricingCacheRow Map(Row row) => new(
            row.Id, row.Rcn, row.SkuGuid, row.SkuName, row.Brand, row.Upc, row.Uom, row.CycleCode, row.Msrp,
            row.ManualPrice, row.MultipackAmount, row.MultipackMinQty, row.MultipackQuantityIncrement,
            row.MultipackMaxQty, row.MultipackMaxAmount,
            row.LoyaltyAmount, row.LoyaltyMinQty,
            row.PulledAt, row.PostedToItemAt, row.HasUnreviewedChange, row.ChangeSummary,
            row.ConversionFactor, row.OperatingCompany,
            row.LoyaltyPromotionCode, row.ParentUpc, row.ChildQuantity);

        /// <summary>
        /// Gives the database-facing shape for GetAll's SELECT *, so each property name must equal
        /// a table column name.
        /// </summary>
        private sealed class Row
        {
            public Guid Id { get; set; }
            public string Rcn { get; set; } = string.Empty;
            public string SkuGuid { get; set; } = string.Empty;
            public string? SkuName { get; set; }
            public string? Brand { get; set; }
            public string Upc { get; set; } = string.Empty;
            public string? Uom { get; set; }
            public string? CycleCode { get; set; }
            public decimal? Msrp { get; set; }
            public decimal? ManualPrice { get; set; }
            public decimal? MultipackAmount { get; set; }
            public decimal? MultipackMinQty { get; set; }
            public decimal? MultipackQuantityIncrement { get; set; }
            public decimal? MultipackMaxQty { get; set; }
            public decimal? MultipackMaxAmount { get; set; }
            public decimal? LoyaltyAmount { get; set; }
            public decimal? LoyaltyMinQty { get; set; }
            public DateTime PulledAt { get; set; }
            public DateTime? PostedToItemAt { get; set; }
            public bool HasUnreviewedChange { get; set; }
            public string? ChangeSummary { get; set; }
            public decimal? ConversionFactor { get; set; }
            public string? OperatingCompany { get; set; }
            public string? LoyaltyPromotionCode { get; set; }
            public string? ParentUpc { get; set; }
            public decimal? ChildQuantity { get; set; }
        }
    }
}
