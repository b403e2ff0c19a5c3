/*
 * Sends the weekly AGDC scan data file over sFTP and records each send in an upload history table.
 * An automatic run goes through CheckAndRunIfDue, then RunAutoUploadAsync, then
 * UploadAndRecordAsync, then ScanDataSftpUploader. Before sending, the uploader calls back into a
 * history claim, so a week is claimed only after the connection succeeds. The claim starts out
 * marked as unconfirmed and is completed as success or failure once the send returns. Outcomes
 * come back as ScanDataAutoUploadResult values, and successes and exceptions are appended to a log
 * file.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Dormetor.Data.ScanData;
using Dormetor.Domain;

namespace Dormetor.Admin
{
    /// <summary>
    /// Uploaded is true only when a file was sent. Failed marks a run that threw. A skip has both
    /// flags false and gives its reason in Message.
    /// </summary>
    public sealed record ScanDataAutoUploadResult(bool Uploaded, string Message, bool Failed = false);

    public static class ScanDataAutoUploadService
    {
        /// <summary>
        /// Returns null when there is no connection string or the upload is not yet due. Any
        /// exception is logged and returned as a Failed result rather than rethrown.
        /// </summary>
        public static async Task<ScanDataAutoUploadResult?> CheckAndRunIfDue()
        {
            try
            {
                var connectionString = AppConnection.ConnectionString;
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    return null;
                }

                var today = DateTime.Today;
                var latestWeek = AgdcWeek.MostRecentCompleted(today);
                var dueDate = AgdcWeek.AutoUploadDate(latestWeek);
                // The due date is derived from the most recent completed week, so before that
                // week's auto-upload date nothing runs and no skip message is produced.
                if (today < dueDate)
                {
                    return null;
                }

                var result = await RunAutoUploadAsync(connectionString);
                // Only actual uploads are logged; skip results are returned without a log entry.
                if (result.Uploaded)
                {
                    Log(result.Message);
                }

                return result;
            }
            catch (Exception ex)
            {
                Log($"FAILED: {ex}");
                return new ScanDataAutoUploadResult(false, ex.Message, Failed: true);
            }
        }

        private static void Log(string message)
        {
            try
            {
                // The log goes to Dormetor\logs under the machine-wide application data folder.
                // Each line starts with the local time in round-trip "O" format.
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dormetor", "logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "ScanDataAutoUpload.log"), $"{DateTime.Now:O} {message}{Environment.NewLine}");
            }
            catch
            {
                // Never fail an upload over a logging problem.
            }
        }

        /// <summary>
        /// All three values must be non-blank; GetSettings is read once for the host and again for
        /// the username.
        /// </summary>
        public static bool HasSftpCredentials(ScanDataSettingsRepository settingsRepository) =>
            !string.IsNullOrWhiteSpace(settingsRepository.GetSettings().SftpHost) &&
            !string.IsNullOrWhiteSpace(settingsRepository.GetSettings().SftpUsername) &&
            !string.IsNullOrWhiteSpace(settingsRepository.GetSftpPassword());

        /// <summary>
        /// Rejects weeks that are not closed and missing credentials before anything is sent. After
        /// a send attempt, it records the outcome against the claimed history entry.
        /// </summary>
        public static async Task UploadAndRecordAsync(string connectionString, DateTime weekEndingDate, string fileName, string fileContent, int lineCount, string triggerType)
        {
            if (!AgdcWeek.IsUploadable(weekEndingDate, DateTime.Today))
            {
                throw new InvalidOperationException(
                    $"{weekEndingDate:yyyy-MM-dd} is not a closed AGDC week - week ending must be a Saturday of a fully completed Sunday-Saturday week.");
            }

            var settingsRepository = new ScanDataSettingsRepository(connectionString);
            var historyRepository = new ScanDataUploadHistoryRepository(connectionString);

            if (!HasSftpCredentials(settingsRepository))
            {
                throw new InvalidOperationException("sFTP host, username, and password must all be saved first. Nothing was sent.");
            }

            var settings = settingsRepository.GetSettings();

            // The claim is stored as a failure with a warning text. If the process stops mid-send,
            // history still shows an unconfirmed attempt instead of nothing.
            var claim = new ScanDataUploadHistoryEntry(
                Guid.NewGuid(), weekEndingDate, fileName, lineCount,
                Success: false,
                ErrorMessage: "Upload started but not confirmed - if this stays, the file MAY have reached AGDC. Check with AGDC before resending.",
                TriggerType: triggerType,
                UploadedAtUtc: DateTime.UtcNow);

            var claimed = false;
            try
            {
                await ScanDataSftpUploader.UploadAsync(settings.SftpHost, settings.SftpUsername, settingsRepository.GetSftpPassword(), fileName, fileContent,
                    claimWeek: () => claimed = historyRepository.TryClaim(claim, blockOnAnyAttempt: triggerType == "Auto"));
            }
            catch (Exception ex) when (claimed)
            {
                historyRepository.Complete(claim.Id, false, ex.Message);
                throw;
            }
            historyRepository.Complete(claim.Id, true, null);
        }

        /// <summary>
        /// Checks run in order: the extension is enabled, credentials are saved, and the week has
        /// no attempt yet. Only then are the week's captured lines loaded and the file built and
        /// sent.
        /// </summary>
        public static async Task<ScanDataAutoUploadResult> RunAutoUploadAsync(string connectionString)
        {
            var extensionEnabled = new ScanDataExtensionSettingsRepository(connectionString).GetEnabled();
            if (!extensionEnabled)
            {
                return new ScanDataAutoUploadResult(false, "Skipped: Scan Data extension is not enabled.");
            }

            var settingsRepository = new ScanDataSettingsRepository(connectionString);
            if (!HasSftpCredentials(settingsRepository))
            {
                return new ScanDataAutoUploadResult(false, "Skipped: sFTP credentials not saved yet.");
            }

            var historyRepository = new ScanDataUploadHistoryRepository(connectionString);
            var weekEndingDate = AgdcWeek.MostRecentCompleted(DateTime.Today);
            // Because the claim row stays in history even after a failed send, a failed week is
            // skipped here on later automatic runs.
            if (historyRepository.HasAnyAttempt(weekEndingDate))
            {
                return new ScanDataAutoUploadResult(false, $"Skipped: week ending {weekEndingDate:yyyy-MM-dd} already has an upload attempt.");
            }

            var capturedLineRepository = new ScanDataCapturedLineRepository(connectionString);
            var enriched = await capturedLineRepository.GetEnrichedForWeekAsync(
                weekEndingDate,
                "https://license.vendor.example",
                AppConnection.ItemTable,
                AppConnection.DepartmentTable,
                AppConnection.CategoryTable);

            var settings = settingsRepository.GetSettings();
            var content = ScanDataFileWriter.Build(enriched, settings, weekEndingDate);
            var fileName = ScanDataView.BuildFileName(settings, weekEndingDate);

            // The "Auto" trigger makes the claim stricter than a manual send, as passed to
            // TryClaim above.
            await UploadAndRecordAsync(connectionString, weekEndingDate, fileName, content, enriched.Count, "Auto");

            var deadline = AgdcWeek.SubmissionDeadline(weekEndingDate);
            // A note is added only when today is strictly after the deadline; uploading on the
            // deadline day itself is not marked late.
            var lateNote = DateTime.Today > deadline ? $" LATE - AGDC deadline was {deadline:ddd yyyy-MM-dd}." : string.Empty;

            return new ScanDataAutoUploadResult(true, $"Uploaded {enriched.Count} line(s) for week ending {weekEndingDate:yyyy-MM-dd} as \"{fileName}\".{lateNote}");
        }
    }

    public static class ScanDataSftpUploader
    {
        /// <summary>
        /// Connects first, then asks claimWeek for permission, and sends the content only if the
        /// claim succeeds. A refused claim throws before any bytes are written.
        /// </summary>
        public static async Task UploadAsync(string host, string username, string password, string fileName, string fileContent, Func<bool> claimWeek)
        {
            using var client = new Renci.SshNet.SftpClient(host, username, password);
            // There are four separate limits: 30 seconds for the connection setup, 2 minutes per
            // sFTP operation, 1 minute for the whole connect call, and 5 minutes for the file
            // transfer.
            client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(30);
            client.OperationTimeout = TimeSpan.FromMinutes(2);
            using (var connectTimeout = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(1)))
            {
                await client.ConnectAsync(connectTimeout.Token);
            }

            try
            {
                if (!claimWeek())
                {
                    throw new InvalidOperationException(
                        "This week was already uploaded (or another upload of it is in progress) - AGDC allows only one upload per week. Nothing was sent.");
                }

                // UTF-8 without a byte order mark, so the uploaded file begins directly with its
                // first record.
                var encoding = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
                var bytes = encoding.GetBytes(fileContent);
                using var stream = new MemoryStream(bytes);
                using (var uploadTimeout = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(5)))
                {
                    await client.UploadFileAsync(stream, fileName, uploadTimeout.Token);
                }
            }
            finally
            {
                // Errors from Disconnect are swallowed so they cannot replace the upload's own
                // exception or turn a completed send into a failure.
                try { client.Disconnect(); } catch { }
            }
        }
    }
}
