/*
 * Storage port for earn rules; GetActiveAsOf takes the moment to judge against.
 */
namespace Dormetor.Domain.Ports;

public interface IEarnRuleRepository
{
    void Save(EarnRule rule);
    EarnRule? FindById(Guid id);
    IReadOnlyList<EarnRule> GetAll();
    IReadOnlyList<EarnRule> GetActiveAsOf(DateTimeOffset asOf);
}
