namespace Dormetor.Data.Talrizo;

public static class EaivRecordBuilder
{
    /// <summary>
    /// Both POS parts queue a row only after a verified ID scan, so every record is sent as
    /// certified.
    /// </summary>
    private const string CertifiedCode = "Y";

    /// <summary>
    /// Turns a queued row into the record the proxy takes: the transaction id is the session id,
    /// the loyalty account number the loyalty id. The row has no second address line, so it is sent
    /// empty.
    /// </summary>
    public static TalrizoEaivRecordDto Build(EaivSubmissionRow row, string transactionId) => new(
        SessionID: transactionId,
        FirstName: row.FirstName,
        LastName: row.LastName,
        CurrentAddress: new TalrizoEaivAddressDto(row.Address1, string.Empty, row.City, row.State, row.Zip),
        DateOfBirth: row.DateOfBirth,
        EmailAddress: row.Email,
        CertificationCD: CertifiedCode,
        LoyaltyID: row.AccountNumber);
}
