/*
 * Port with one operation: appending a custom redemption record.
 */
namespace Dormetor.Domain.Ports;

public interface ICustomRedemptionRepository
{
    void Append(CustomRedemptionRecord record);
}
