/*
 * Storage port for under-cost rules; GetActiveForStore narrows the active ones to one store id.
 */
namespace Dormetor.Domain.Ports;

public interface IUnderCostRuleRepository
{
    void Save(UnderCostRule rule);
    UnderCostRule? FindById(Guid id);
    IReadOnlyList<UnderCostRule> GetActiveForStore(string storeId);
    IReadOnlyList<UnderCostRule> GetAll();
}
