/*
 * Port that appends age verification audit entries and reads them by date range.
 */
namespace Dormetor.Domain.Ports;

public interface IAgeVerificationAuditLogRepository
{
    void Append(AgeVerificationAuditEntry entry);
    IReadOnlyList<AgeVerificationAuditEntry> GetByDateRange(DateTimeOffset from, DateTimeOffset to);
}
