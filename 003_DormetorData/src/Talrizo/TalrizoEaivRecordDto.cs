/*
 * Immutable positional records holding one person's name, nested current address, birth date,
 * email and identifier codes, every value as a string.
 */
namespace Dormetor.Data.Talrizo;

public sealed record TalrizoEaivAddressDto(
    string AddressLine1,
    string AddressLine2,
    string City,
    string State,
    string Zip);

public sealed record TalrizoEaivRecordDto(
    string SessionID,
    string FirstName,
    string LastName,
    TalrizoEaivAddressDto CurrentAddress,
    string DateOfBirth,
    string EmailAddress,
    string CertificationCD,
    string LoyaltyID);
