using Dormetor.Domain;

namespace Dormetor.Data.Pos;

/// <summary>
/// Customer lookups against RMH's <c>Customer</c> table, plus linking a scanned ID to a customer.
/// </summary>
public interface IPosCustomerReadAdapter
{
    /// <summary>
    /// Finds the customer with this account number; null when none. With a valid custom-text
    /// column the record also carries the stored document number.
    /// </summary>
    PosCustomerRecord? FindByAccountNumber(string accountNumber, string? documentNumberColumn = null);

    /// <summary>
    /// Finds the customer whose stored phone number equals these digits; null when none.
    /// </summary>
    PosCustomerRecord? FindByPhoneNumber(string normalizedPhoneDigits, string? documentNumberColumn = null);

    /// <summary>
    /// Finds the customer holding this scanned document number in the given custom-text column;
    /// null when none or when the column is not a valid one.
    /// </summary>
    PosCustomerRecord? FindByDocumentNumber(string documentNumber, string documentNumberColumn);

    /// <summary>
    /// Stores the scan's document key (and fills empty DOB/address fields) on the customer; false
    /// when nothing was linked.
    /// </summary>
    bool LinkScannedId(string accountNumber, ScannedIdData scanned, string documentNumberColumn);
}
