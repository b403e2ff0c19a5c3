/*
 * Port that appends under-cost audit entries and reads them by date range.
 */
namespace Dormetor.Domain.Ports;

public interface IUnderCostAuditLogRepository
{
    void Append(UnderCostAuditEntry entry);
    IReadOnlyList<UnderCostAuditEntry> GetByDateRange(DateTimeOffset from, DateTimeOffset to);
}
