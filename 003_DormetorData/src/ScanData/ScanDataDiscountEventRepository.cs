/*
 * Persists per-transaction discount events and reads them back for a span of days. Insert stamps
 * the capture time itself. GetByDateRange maps rows through the private Row class into
 * ScanDataDiscountEvent records, newest first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Microsoft.Data.SqlClient;
using Dormetor.Domain;

namespace Dormetor.Data.ScanData;

public sealed class ScanDataDiscountEventRepository
{
  private readonly string _connectionString;

  public ScanDataDiscountEventRepository(string connectionString)
  {
    _connectionString = connectionString;
  }

  /// <summary>
  /// CapturedAtUtc comes from DateTime.UtcNow at the moment of the insert, not from the event.
  /// </summary>
  public void Insert(ScanDataDiscountEvent discountEvent)
  {
    using var connection = new SqlConnection(_connectionString);
    connection.Execute(@"INSERT INTO ScanDataDiscountEvent
                (Id, TransactionNumber, TransactionDate, TransactionTime, Provider,
                 MultipackDiscountAmount, LoyaltyDiscountAmount, LoyaltyId, CustomerName, CapturedAtUtc)
              VALUES
                (@Id, @TransactionNumber, @TransactionDate, @TransactionTime, @Provider,
                 @MultipackDiscountAmount, @LoyaltyDiscountAmount, @LoyaltyId, @CustomerName, @CapturedAtUtc);", new
    {
      discountEvent.Id,
      discountEvent.TransactionNumber,
      discountEvent.TransactionDate,
      discountEvent.TransactionTime,
      discountEvent.Provider,
      discountEvent.MultipackDiscountAmount,
      discountEvent.LoyaltyDiscountAmount,
      discountEvent.LoyaltyId,
      discountEvent.CustomerName,
      CapturedAtUtc = DateTime.UtcNow
    });
  }

  /// <summary>
  /// Dapper mapping target; its properties mirror the selected columns and are passed in the same
  /// order to the ScanDataDiscountEvent constructor.
  /// </summary>
  private sealed class Row
  {
    public Guid Id { get; set; }
    public int TransactionNumber { get; set; }
    public DateTime TransactionDate { get; set; }
    public TimeSpan TransactionTime { get; set; }
    public string Provider { get; set; } = string.Empty;
    public decimal MultipackDiscountAmount { get; set; }
    public decimal LoyaltyDiscountAmount { get; set; }
    public string? LoyaltyId { get; set; }
    public string? CustomerName { get; set; }
  }

  /// <summary>
  /// Both bounds are cut to their date and BETWEEN includes both ends, so any time-of-day in the
  /// arguments has no effect. For example, a fromDate of 15:30 still starts at midnight of that
  /// day. Results are sorted by TransactionDate, then TransactionTime, both descending.
  /// </summary>
  public IReadOnlyList<ScanDataDiscountEvent> GetByDateRange(DateTime fromDate, DateTime toDate)
  {
    using var connection = new SqlConnection(_connectionString);
    return connection.Query<Row>(@"SELECT Id, TransactionNumber, TransactionDate, TransactionTime, Provider,
                     MultipackDiscountAmount, LoyaltyDiscountAmount, LoyaltyId, CustomerName
              FROM ScanDataDiscountEvent
              WHERE TransactionDate BETWEEN @fromDate AND @toDate
              ORDER BY TransactionDate DESC, TransactionTime DESC",
      new { fromDate = fromDate.Date, toDate = toDate.Date })
      .Select(r => new ScanDataDiscountEvent(r.Id, r.TransactionNumber, r.TransactionDate, r.TransactionTime,
        r.Provider, r.MultipackDiscountAmount, r.LoyaltyDiscountAmount, r.LoyaltyId, r.CustomerName)).ToList();
  }
}
