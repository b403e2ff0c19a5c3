/*
 * Creates members keyed by an account number. The number is either given directly, in which case a
 * blank one is rejected, or taken from a PhoneNumber, whose ten normalized digits become the
 * account number.
 */
namespace Dormetor.Domain;

using System;

public sealed class Member
{
    public string AccountNumber { get; }
    public DateTimeOffset EnrollmentDate { get; }

    private Member(string accountNumber, DateTimeOffset enrollmentDate)
    {
        AccountNumber = accountNumber;
        EnrollmentDate = enrollmentDate;
    }

    public static Member Create(string accountNumber, DateTimeOffset enrollmentDate)
    {
        if (string.IsNullOrWhiteSpace(accountNumber))
        {
            throw new ArgumentException("Account number is required.", nameof(accountNumber));
        }

        return new Member(accountNumber, enrollmentDate);
    }

    /// <summary>
    /// Needs no blank check on the digits, because a PhoneNumber can only come from Create, which
    /// enforces ten digits; a null phone is rejected explicitly.
    /// </summary>
    public static Member EnrollFromPhoneNumber(PhoneNumber phoneNumber, DateTimeOffset enrollmentDate)
    {
        if (phoneNumber is null)
        {
            throw new ArgumentNullException(nameof(phoneNumber));
        }

        return new Member(phoneNumber.Value, enrollmentDate);
    }
}
