/*
 * Storage port for age restriction rules: save, find by id, all or enabled.
 */
namespace Dormetor.Domain.Ports;

public interface IAgeRestrictionRuleRepository
{
    void Save(AgeRestrictionRule rule);
    AgeRestrictionRule? FindById(Guid id);
    IReadOnlyList<AgeRestrictionRule> GetAll();
    IReadOnlyList<AgeRestrictionRule> GetEnabled();
}
