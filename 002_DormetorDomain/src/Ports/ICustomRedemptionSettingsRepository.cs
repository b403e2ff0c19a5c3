/*
 * Port that reads and saves the custom redemption settings object.
 */
namespace Dormetor.Domain.Ports;

public interface ICustomRedemptionSettingsRepository
{
    CustomRedemptionSettings Get();
    void Save(CustomRedemptionSettings settings);
}
