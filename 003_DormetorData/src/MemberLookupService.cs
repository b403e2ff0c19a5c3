using Dormetor.Data.Pos;
using Dormetor.Domain;
using Dormetor.Domain.Ports;

namespace Dormetor.Data;

public sealed class MemberLookupResult
{
    public PosCustomerRecord Customer { get; }
    public Member Member { get; }

    public MemberLookupResult(PosCustomerRecord customer, Member member)
    {
        Customer = customer;
        Member = member;
    }
}

/// <summary>
/// The POS-linkage touchpoint: reads a customer's phone/identity from the POS adapter and
/// binds it to a Dormetor member account (one-time enrollment on first Accept).
/// </summary>
public sealed class MemberLookupService
{
    private readonly IPosCustomerReadAdapter _customerAdapter;
    private readonly IMemberRepository _memberRepository;

    public MemberLookupService(IPosCustomerReadAdapter customerAdapter, IMemberRepository memberRepository)
    {
        _customerAdapter = customerAdapter;
        _memberRepository = memberRepository;
    }

    /// <summary>
    /// Looks up a customer by phone number (digits-extracted) or, as a fallback, by account number.
    /// Tries phone first since that's how cashiers identify customers; falls back to account number
    /// for walk-ins without a registered phone. Enrolls a member account on first hit unless
    /// <paramref name="enrollIfMissing"/> is false (silent background detection that must NOT create
    /// an enrollment record — only an explicit cashier acceptance should call with the default true).
    /// </summary>
    public MemberLookupResult? FindByPhoneOrAccountNumber(string input, bool enrollIfMissing = true)
    {
        // Only digits are kept, so "(555) 123-4567" becomes "5551234567"; fewer than 10 digits
        // skips the phone search entirely.
        var digits = new string(input.Where(char.IsDigit).ToArray());
        var customer = digits.Length >= 10 ? _customerAdapter.FindByPhoneNumber(digits) : null;
        // The account search uses the trimmed raw input, not the digits, and also runs when a
        // phone-length input found no customer.
        customer ??= _customerAdapter.FindByAccountNumber(input.Trim());
        if (customer is null) return null;

        var member = _memberRepository.FindByAccountNumber(customer.AccountNumber);
        if (member is null)
        {
            // A customer with no member returns null here, so callers cannot tell "no such
            // customer" from "not enrolled".
            if (!enrollIfMissing) return null;
            // Enrollment is stamped with the host's local time and offset.
            member = Member.Create(customer.AccountNumber, DateTimeOffset.Now);
            // The find and add are separate calls with no transaction, so two concurrent first
            // lookups can both try to insert the same account number.
            _memberRepository.Add(member);
        }
        return new MemberLookupResult(customer, member);
    }
}
