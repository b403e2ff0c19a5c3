/*
 * Immutable record of one age check: who checked, when, for which transaction and item, the age
 * required, the computed age and the result. The private constructor means entries are built only
 * through Create.
 */
namespace Dormetor.Domain;

public sealed class AgeVerificationAuditEntry
{
    public string CashierId { get; }
    public DateTimeOffset Timestamp { get; }
    public string TransactionNumber { get; }
    public string ItemLookupCode { get; }
    public int MinimumAgeRequired { get; }
    public int? ComputedAge { get; }
    public AgeVerificationResult Result { get; }

    private AgeVerificationAuditEntry(
        string cashierId,
        DateTimeOffset timestamp,
        string transactionNumber,
        string itemLookupCode,
        int minimumAgeRequired,
        int? computedAge,
        AgeVerificationResult result)
    {
        CashierId = cashierId;
        Timestamp = timestamp;
        TransactionNumber = transactionNumber;
        ItemLookupCode = itemLookupCode;
        MinimumAgeRequired = minimumAgeRequired;
        ComputedAge = computedAge;
        Result = result;
    }

    public static AgeVerificationAuditEntry Create(
        string cashierId,
        DateTimeOffset timestamp,
        string transactionNumber,
        string itemLookupCode,
        int minimumAgeRequired,
        int? computedAge,
        AgeVerificationResult result)
    {
        // Only the cashier id is validated. Empty transaction numbers or item codes and a null
        // computed age are accepted as given.
        if (string.IsNullOrWhiteSpace(cashierId))
        {
            throw new ArgumentException("Cashier id is required.", nameof(cashierId));
        }

        return new AgeVerificationAuditEntry(
            cashierId,
            timestamp,
            transactionNumber,
            itemLookupCode,
            minimumAgeRequired,
            computedAge,
            result);
    }
}
