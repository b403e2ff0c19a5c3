/*
 * Holds one upload history row for display: week ending and upload time as text, file name, line
 * count, trigger type and result text.
 */
namespace Dormetor.Admin
{
    public sealed class UploadHistoryRow
    {
        public string WeekEndingText { get; set; } = string.Empty;
        public string UploadedAtText { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public int LineCount { get; set; }
        public string TriggerType { get; set; } = string.Empty;
        public string ResultText { get; set; } = string.Empty;
    }
}
