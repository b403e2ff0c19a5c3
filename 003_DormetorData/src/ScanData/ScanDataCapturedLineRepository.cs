/*
 * Stores captured scan-data sale lines and reads one week of them back, joined to product details.
 * AppendLine writes each row with a week-ending key and a capture time, both set at insert. The
 * read methods select rows by that key, pass the distinct UPCs to TobaccoProductResolver, and
 * split the result into enriched lines and unresolved UPCs. Every call opens its own connection
 * and disposes it before returning, so the repository holds only the connection string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using Dormetor.Data.TobaccoCatalog;
using Dormetor.Domain;

namespace Dormetor.Data.ScanData;

public sealed class ScanDataCapturedLineRepository
{
  private readonly string _connectionString;

  public ScanDataCapturedLineRepository(string connectionString)
  {
    _connectionString = connectionString;
  }

  /// <summary>
  /// The week-ending key is computed from TransactionDate by AgdcWeek.WeekEnding, and CapturedAtUtc
  /// is the clock at insert, so the line object supplies neither.
  /// </summary>
  public void AppendLine(ScanDataCapturedLine line)
  {
    using var connection = new SqlConnection(_connectionString);
    connection.Execute(@"INSERT INTO ScanDataCapturedLine
                (Id, TransactionNumber, TransactionDate, TransactionTime, WeekEndingDate, Upc, DepartmentId, CategoryId,
                 QuantitySold, FinalSalesPrice, MultipackDiscountAmount, LoyaltyDiscountAmount, LoyaltyId, CapturedAtUtc)
              VALUES
                (@Id, @TransactionNumber, @TransactionDate, @TransactionTime, @WeekEndingDate, @Upc, @DepartmentId, @CategoryId,
                 @QuantitySold, @FinalSalesPrice, @MultipackDiscountAmount, @LoyaltyDiscountAmount, @LoyaltyId, @CapturedAtUtc);", new
    {
      line.Id,
      line.TransactionNumber,
      line.TransactionDate,
      line.TransactionTime,
      WeekEndingDate = AgdcWeek.WeekEnding(line.TransactionDate),
      line.Upc,
      line.DepartmentId,
      line.CategoryId,
      line.QuantitySold,
      line.FinalSalesPrice,
      line.MultipackDiscountAmount,
      line.LoyaltyDiscountAmount,
      line.LoyaltyId,
      CapturedAtUtc = DateTime.UtcNow
    });
  }

  /// <summary>
  /// Runs the whole resolution pass and drops the unresolved list. A caller that also calls
  /// GetUnresolvedLinesForWeekAsync triggers a second full pass, including any vendor catalog
  /// lookup.
  /// </summary>
  public async Task<IReadOnlyList<ScanDataEnrichedLine>> GetEnrichedForWeekAsync(DateTime weekEndingDate, string licenseServerBaseUrl, string itemTableName, string departmentTableName, string categoryTableName)
  {
    var (enriched, _) = await ResolveAsync(weekEndingDate, licenseServerBaseUrl, itemTableName, departmentTableName, categoryTableName);
    return enriched;
  }

  /// <summary>
  /// Returns one entry per distinct unresolved UPC with its reason, not one entry per captured
  /// line.
  /// </summary>
  public async Task<IReadOnlyList<(string Upc, string Reason)>> GetUnresolvedLinesForWeekAsync(DateTime weekEndingDate, string licenseServerBaseUrl, string itemTableName, string departmentTableName, string categoryTableName)
  {
    var (_, unresolved) = await ResolveAsync(weekEndingDate, licenseServerBaseUrl, itemTableName, departmentTableName, categoryTableName);
    return unresolved;
  }

  /// <summary>
  /// Dapper mapping target for the SELECT in ResolveAsync, so its property names must match the
  /// selected column names.
  /// </summary>
  private sealed class CapturedRow
  {
    public Guid Id { get; set; }
    public int TransactionNumber { get; set; }
    public DateTime TransactionDate { get; set; }
    public TimeSpan TransactionTime { get; set; }
    public string Upc { get; set; } = string.Empty;
    public int? DepartmentId { get; set; }
    public int? CategoryId { get; set; }
    public decimal QuantitySold { get; set; }
    public decimal FinalSalesPrice { get; set; }
    public decimal? MultipackDiscountAmount { get; set; }
    public decimal? LoyaltyDiscountAmount { get; set; }
    public string? LoyaltyId { get; set; }
  }

  /// <summary>
  /// weekEndingDate must equal the stored WeekEndingDate exactly, because the filter is an equality
  /// test on the key that AppendLine wrote.
  /// </summary>
  private async Task<(IReadOnlyList<ScanDataEnrichedLine> Enriched, IReadOnlyList<(string Upc, string Reason)> Unresolved)> ResolveAsync(DateTime weekEndingDate, string licenseServerBaseUrl, string itemTableName, string departmentTableName, string categoryTableName)
  {
    using var connection = new SqlConnection(_connectionString);
    var rows = connection.Query<CapturedRow>(
      @"SELECT Id, TransactionNumber, TransactionDate, TransactionTime, Upc, DepartmentId, CategoryId,
                     QuantitySold, FinalSalesPrice, MultipackDiscountAmount, LoyaltyDiscountAmount, LoyaltyId
              FROM ScanDataCapturedLine
              WHERE WeekEndingDate = @weekEndingDate
              ORDER BY TransactionNumber, Upc",
      new { weekEndingDate }).ToList();

    // Each UPC is resolved once however many lines share it; a product sold on five lines causes
    // one lookup.
    var distinctUpcs = rows.Select(r => r.Upc).Distinct().ToList();
    var resolver = new TobaccoProductResolver(_connectionString);
    var resolution = await resolver.ResolveAsync(distinctUpcs, licenseServerBaseUrl, itemTableName, departmentTableName, categoryTableName);

    var enriched = new List<ScanDataEnrichedLine>();
    foreach (var row in rows)
    {
      // Lines whose UPC no tier resolved are left out here and appear only through the resolver's
      // unresolved list.
      if (!resolution.Resolved.TryGetValue(row.Upc, out var resolvedProduct))
      {
        continue;
      }

      enriched.Add(new ScanDataEnrichedLine(
        row.Id,
        row.TransactionNumber,
        row.TransactionDate,
        row.TransactionTime,
        row.Upc,
        row.QuantitySold,
        row.FinalSalesPrice,
        row.MultipackDiscountAmount,
        row.LoyaltyDiscountAmount,
        row.LoyaltyId,
        resolvedProduct.SkuCode,
        resolvedProduct.SkuDescription,
        resolvedProduct.UnitOfMeasure,
        resolvedProduct.ConsumerUnitsPerUnit,
        resolvedProduct.Manufacturer,
        resolvedProduct.Category,
        resolvedProduct.LoyaltyPromotionCode));
    }

    // The enriched list keeps the query order: TransactionNumber, then Upc.
    return (enriched, resolution.Unresolved);
  }
}
