/*
 * Immutable record of one scanned sale line: transaction time, product codes, quantity, price, and
 * optional discount and loyalty data.
 */
using System;

namespace Dormetor.Domain;

public sealed record ScanDataCapturedLine(
    Guid Id,
    int TransactionNumber,
    DateTime TransactionDate,
    TimeSpan TransactionTime,
    string Upc,
    int? DepartmentId,
    int? CategoryId,
    decimal QuantitySold,
    decimal FinalSalesPrice,
    decimal? MultipackDiscountAmount,
    decimal? LoyaltyDiscountAmount,
    string? LoyaltyId);
