/*
 * Holds one customer's account, contact, address, birth date and ID-document fields as read-only
 * values that are set once through the constructor. FromScan builds such a record from a scanned
 * ID plus a separately supplied phone and email. It maps the scan's street, postal code and
 * document key onto the record's own field names.
 */
using Dormetor.Domain;

namespace Dormetor.Data.Pos;

public sealed class PosCustomerRecord
{
    public string AccountNumber { get; }
    public string? FirstName { get; }
    public string? LastName { get; }
    public string? EmailAddress { get; }
    public string? PhoneNumber { get; }
    public string? Address { get; }
    public string? Address2 { get; }
    public string? City { get; }
    public string? State { get; }
    public string? Zip { get; }
    public DateTimeOffset? DateOfBirth { get; }
    /// <summary>Driver's-license / ID document number.</summary>
    public string? DocumentNumber { get; }

    public PosCustomerRecord(
        string AccountNumber,
        string? FirstName,
        string? LastName,
        string? EmailAddress,
        string? PhoneNumber,
        string? Address,
        string? Address2,
        string? City,
        string? State,
        string? Zip,
        DateTimeOffset? DateOfBirth,
        string? DocumentNumber = null)
    {
        this.AccountNumber = AccountNumber;
        this.FirstName = FirstName;
        this.LastName = LastName;
        this.EmailAddress = EmailAddress;
        this.PhoneNumber = PhoneNumber;
        this.Address = Address;
        this.Address2 = Address2;
        this.City = City;
        this.State = State;
        this.Zip = Zip;
        this.DateOfBirth = DateOfBirth;
        this.DocumentNumber = DocumentNumber;
    }

    /// <summary>
    /// The phone digits serve as both the account number and the phone number, and Address2 is
    /// always null here. A scanned birth date keeps its clock value but is pinned to offset zero; a
    /// missing one stays null.
    /// </summary>
    public static PosCustomerRecord FromScan(ScannedIdData scan, string? phoneDigits, string? email) => new(
        AccountNumber: phoneDigits!,
        FirstName: scan.FirstName,
        LastName: scan.LastName,
        EmailAddress: email,
        PhoneNumber: phoneDigits,
        Address: scan.Street,
        Address2: null,
        City: scan.City,
        State: scan.State,
        Zip: scan.PostalCode,
        DateOfBirth: scan.DateOfBirth.HasValue ? new DateTimeOffset(scan.DateOfBirth.Value, TimeSpan.Zero) : null,
        DocumentNumber: scan.DocumentKey);
}
