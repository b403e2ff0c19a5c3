/*
 * Loads saved Talrizo settings, then sends each pending row in turn and records its outcome
 * through the same repository. A failing row is caught and marked, so later rows still go out; the
 * result carries both counts.
 */
using Dormetor.Data.Talrizo;

namespace Dormetor.Admin;

/// <summary>
/// Submits all pending EAIV records through TalrizoProxyClient and marks each one submitted or failed.
/// </summary>
public static class TalrizoEaivSubmissionService
{
    public static async Task<TalrizoEaivSubmissionResult> SubmitPendingAsync(string connectionString)
    {
        var repo = new TalrizoDiscountSettingsRepository(connectionString);
        var settings = repo.GetPullSettings();
        // Whitespace-only values count as missing; the check runs before pending rows are read, so
        // nothing gets marked.
        if (string.IsNullOrWhiteSpace(settings.Rcn) || string.IsNullOrWhiteSpace(settings.ProxyBaseUrl))
        {
            throw new InvalidOperationException("RCN and Proxy URL must be saved in the Talrizo Sync tab before EAIV records can be submitted.");
        }

        var eaivRepo = new EaivSubmissionRepository(connectionString);
        var pending = eaivRepo.GetPending();
        if (pending.Count == 0)
        {
            return new TalrizoEaivSubmissionResult(0, 0, "No pending EAIV records to submit.");
        }

        var client = new TalrizoProxyClient();
        var success = 0;
        var failed  = 0;

        foreach (var row in pending)
        {
            // A new id is made per attempt, so a retried row gets a different one.
            var txId = Guid.NewGuid().ToString("N");
            try
            {
                var dto = EaivRecordBuilder.Build(row, txId);
                var response = await client.SubmitEaivRecordAsync(settings.ProxyBaseUrl!, settings.Rcn!, row.OperatingMode, dto);
                // A null response yields "Submitted (unknown)".
                var externalStatus = response is { StatusData.Count: > 0 }
                    ? $"{response.StatusData[0].StatusCode} {response.StatusData[0].StatusMessage}"
                    : $"Submitted ({response?.ConsumerTypeCd ?? "unknown"})";

                eaivRepo.MarkSubmitted(row.RequestGuid, externalStatus, DateTime.UtcNow);
                success++;
            }
            catch (Exception ex)
            {
                // This also catches an exception from MarkSubmitted, so that row ends up marked
                // failed.
                eaivRepo.MarkFailed(row.RequestGuid, ex.Message);
                failed++;
            }
        }

        // For example, 5 pending with 1 failure gives "Submitted 4 of 5 pending EAIV record(s), 1
        // failed."
        return new TalrizoEaivSubmissionResult(success, failed,
            $"Submitted {success} of {pending.Count} pending EAIV record(s), {failed} failed.");
    }
}
