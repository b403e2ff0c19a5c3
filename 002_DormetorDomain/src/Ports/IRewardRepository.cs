/*
 * Storage port for rewards; GetAllEnabled takes the moment to judge against.
 */
namespace Dormetor.Domain.Ports;

public interface IRewardRepository
{
    void Save(Reward reward);
    Reward? FindById(Guid id);
    IReadOnlyList<Reward> GetAllEnabled(DateTimeOffset asOf);
    IReadOnlyList<Reward> GetAll();
}
