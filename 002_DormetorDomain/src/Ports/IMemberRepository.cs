/*
 * Port that adds members and finds one by account number, or null.
 */
namespace Dormetor.Domain.Ports;

public interface IMemberRepository
{
    void Add(Member member);
    Member? FindByAccountNumber(string accountNumber);
}
