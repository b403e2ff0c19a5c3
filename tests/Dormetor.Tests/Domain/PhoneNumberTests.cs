/*
 * Checks that PhoneNumber keeps exactly ten digits from formatted input, so differently punctuated
 * numbers compare equal, and that a member enrolled from one uses those digits as the account
 * number.
 */
using Dormetor.Domain;
using Xunit;

namespace Dormetor.Tests.Domain;

public class PhoneNumberTests
{
    [Fact]
    public void Create_NormalizesToTenDigits_AndEnrollsTheMemberUnderThem()
    {
        var phone = PhoneNumber.Create("(555) 123-4567");

        Assert.Equal("5551234567", phone.Value);
        Assert.Equal(phone, PhoneNumber.Create("555.123.4567"));
        Assert.Equal("5551234567", Member.EnrollFromPhoneNumber(phone, DateTimeOffset.UnixEpoch).AccountNumber);
    }

    [Theory]
    [InlineData(" ")]
    [InlineData("555-1234")]
    [InlineData("+1 555 123 4567")]
    public void Create_RejectsAnythingButTenDigits(string raw) =>
        Assert.Throws<ArgumentException>(() => PhoneNumber.Create(raw));

    [Theory]
    [InlineData("555-123-4567", "(555) 123-4567")]
    [InlineData("12345", "12345")]
    [InlineData(null, "")]
    public void Format_ShowsTenDigitNumbersAsUsNumbers(string? stored, string expected) =>
        Assert.Equal(expected, PhoneNumber.Format(stored!));
}
