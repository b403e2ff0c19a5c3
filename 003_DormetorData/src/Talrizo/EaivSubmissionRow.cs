namespace Dormetor.Data.Talrizo;

/// <summary>
/// One queued EAIV submission. OperatingMode is the EAIV mode at queue time ("Match" posts to the
/// match endpoint, anything else to choice); DateOfBirth is "MM/dd/yyyy". Property names match the
/// queue table's columns, since Dapper maps rows onto this record.
/// </summary>
public sealed record EaivSubmissionRow(
    Guid RequestGuid,
    string OperatingMode,
    string AccountNumber,
    string FirstName,
    string LastName,
    string Address1,
    string City,
    string State,
    string Zip,
    string DateOfBirth,
    string Email,
    DateTime CreatedAt,
    DateTime? SentAt,
    string Status,
    string? LastError,
    int Attempts);
