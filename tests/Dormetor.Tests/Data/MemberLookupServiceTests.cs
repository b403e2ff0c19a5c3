/*
 * Runs MemberLookupService against in-memory fakes of the POS customer adapter and the member
 * repository, checking the order of its searches and when it enrols. A lookup first reduces the
 * input to phone digits and searches by phone, then falls back to the account number. A matching
 * customer with no member record gets one added, unless enrolment is turned off. The fake
 * repository's Added list serves both for lookups and as the record of each enrolment.
 */
using Dormetor.Data;
using Dormetor.Data.Pos;
using Dormetor.Domain;
using Dormetor.Domain.Ports;
using Xunit;

namespace Dormetor.Tests.Data;

public class MemberLookupServiceTests
{
    [Fact]
    public void FindByPhoneOrAccountNumber_TriesPhoneDigitsThenAccountNumberAndEnrolsOnlyWhenAsked()
    {
        var customers = new FakeCustomers();
        var members = new FakeMembers();
        // A100 is already a member, so the phone lookup below should find it and add nothing.
        members.Add(Member.Create("A100", DateTimeOffset.Now));
        var service = new MemberLookupService(customers, members);

        // Phone digits first: the formatting is dropped before the search.
        var byPhone = service.FindByPhoneOrAccountNumber("(555) 123-4567");
        Assert.Equal(("A100", "A100"), (byPhone!.Customer.AccountNumber, byPhone.Member.AccountNumber));
        // Still one entry, the pre-added A100: finding an existing member enrols no one.
        Assert.Single(members.Added);

        // Not enrolled and enrolment not asked for: no member, none created.
        Assert.Null(service.FindByPhoneOrAccountNumber(" B200 ", enrollIfMissing: false));
        Assert.Single(members.Added);

        // A phone-length input with no phone match falls back to the account number, and enrols.
        var byAccount = service.FindByPhoneOrAccountNumber("5559990000");
        // 5559990000 matches no customer's phone but is the third customer's account number, so
        // that customer is found and enrolled under it.
        Assert.Equal("5559990000", byAccount!.Member.AccountNumber);
        Assert.Same(byAccount.Member, members.Added[^1]);

        // Input that matches neither a phone nor an account gives null rather than an exception.
        Assert.Null(service.FindByPhoneOrAccountNumber("nobody"));
    }

    private sealed class FakeCustomers : IPosCustomerReadAdapter
    {
        private static PosCustomerRecord Customer(string account, string? phone) =>
            new(account, null, null, null, phone, null, null, null, null, null, null);

        /// <summary>
        /// The third customer's account number is itself ten digits, which lets phone-shaped input
        /// reach the account-number fallback.
        /// </summary>
        private readonly List<PosCustomerRecord> _customers =
            [Customer("A100", "5551234567"), Customer("B200", null), Customer("5559990000", null)];

        public PosCustomerRecord? FindByAccountNumber(string accountNumber, string? documentNumberColumn = null) =>
            _customers.FirstOrDefault(c => c.AccountNumber == accountNumber);

        public PosCustomerRecord? FindByPhoneNumber(string normalizedPhoneDigits, string? documentNumberColumn = null) =>
            _customers.FirstOrDefault(c => c.PhoneNumber == normalizedPhoneDigits);

        public PosCustomerRecord? FindByDocumentNumber(string documentNumber, string documentNumberColumn) => null;

        public bool LinkScannedId(string accountNumber, ScannedIdData scanned, string documentNumberColumn) => false;
    }

    private sealed class FakeMembers : IMemberRepository
    {
        /// <summary>
        /// Add and FindByAccountNumber both work on this list, so a member the service enrols is
        /// found by its next lookup.
        /// </summary>
        public List<Member> Added { get; } = [];

        public void Add(Member member) => Added.Add(member);

        public Member? FindByAccountNumber(string accountNumber) =>
            Added.FirstOrDefault(m => m.AccountNumber == accountNumber);
    }
}
