using System;

namespace Dormetor.Domain
{
    /// <summary>
    /// Audit row for a Scan Data upload.
    /// </summary>
    public sealed record ScanDataUploadHistoryEntry(
        Guid Id,
        DateTime WeekEndingDate,
        string FileName,
        int LineCount,
        bool Success,
        string? ErrorMessage,
        string TriggerType,
        DateTime UploadedAtUtc);
}
