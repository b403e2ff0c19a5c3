/*
 * Runs one pricing pull end to end. It reads the saved RCN and proxy URL, fetches a snapshot
 * through TalrizoProxyClient, and maps it to cache rows stamped with the pull time and month. It
 * then compares those rows with the ones already stored to flag changes, replaces the stored
 * snapshot, and builds a summary message. The result's counts and message feed the sync view's
 * status line.
 */
using Dormetor.Data.Talrizo;

namespace Dormetor.Admin;

public sealed record TalrizoPullResult(int TotalRows, int ChangedRows, string Message);

public static class TalrizoPullService
{
    /// <summary>
    /// Maps operating-company codes to display names for the skip summary; codes not listed are
    /// shown as the raw code.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> OperatingCompanyNames =
        new Dictionary<string, string>
        {
            ["0004"] = "PM USA",
            ["1070"] = "USSTC",
            ["2000"] = "JMC",
            ["1077"] = "Helix",
            ["1082"] = "NJOY"
        };

    public static async Task<TalrizoPullResult> PullAsync(string connectionString)
    {
        TalrizoDiscountSettingsRepository settingsRepo = new TalrizoDiscountSettingsRepository(connectionString);
        TalrizoPullSettings pullSettings = settingsRepo.GetPullSettings();

        if (string.IsNullOrWhiteSpace(pullSettings.Rcn) || string.IsNullOrWhiteSpace(pullSettings.ProxyBaseUrl))
        {
            throw new InvalidOperationException(
                "RCN and Proxy URL must be saved in the Talrizo Sync tab before pricing can be pulled.");
        }

        TalrizoProxyClient proxyClient = new TalrizoProxyClient();
        TalrizoPricingSnapshotDto snapshot = await proxyClient.GetPricingSnapshotAsync(
            pullSettings.ProxyBaseUrl,
            pullSettings.Rcn);

        DateTime pulledAtUtc = DateTime.UtcNow;
        // Four-digit year then two-digit month, taken from the UTC time, so near a month boundary
        // it can differ from the local calendar month.
        string monthKey = pulledAtUtc.ToString("yyyyMM");

        IReadOnlyList<TalrizoPricingCacheRow> freshRows = TalrizoPricingMapper.MapToRows(
            snapshot,
            pullSettings.Rcn,
            monthKey,
            pulledAtUtc);

        TalrizoPricingRepository pricingRepo = new TalrizoPricingRepository(connectionString);
        // Prior rows are read before SaveSnapshot so change tracking compares against the previous
        // pull, not the one being written.
        IReadOnlyList<TalrizoPricingCacheRow> priorRows = pricingRepo.GetAll();

        IReadOnlyList<TalrizoPricingCacheRow> trackedRows =
            TalrizoPricingChangeDetector.ApplyChangeTracking(freshRows, priorRows);

        pricingRepo.SaveSnapshot(trackedRows);

        // Matches the five entries in OperatingCompanyNames. Skipped companies are counted by
        // distinct code, so several skip records for one code count once; e.g. 2 distinct skipped
        // codes give "3/5 Operating Companies had data".
        int totalOperatingCompanies = 5;
        int skippedOperatingCompanies = snapshot.SkippedOperatingCompanies
            .Select(skip => skip.OperatingCompany)
            .Distinct()
            .Count();
        int changedCount = trackedRows.Count(row => row.HasUnreviewedChange);

        string skipBreakdown = BuildSkipBreakdown(snapshot.SkippedOperatingCompanies);

        string message = freshRows.Count == 0
            ? "Pulled 0 SKUs - nothing came back for any Operating Company." + skipBreakdown
            : $"Pulled {freshRows.Count} SKU/UPC rows " +
            $"({totalOperatingCompanies - skippedOperatingCompanies}/{totalOperatingCompanies} " +
            $"Operating Companies had data) - {changedCount} changed since last pull." + skipBreakdown;

        return new TalrizoPullResult(freshRows.Count, changedCount, message);
    }

    private static string BuildSkipBreakdown(
        IReadOnlyList<TalrizoSkippedOperatingCompanyDto> skipped)
    {
        if (skipped.Count == 0)
        {
            return string.Empty;
        }

        // Groups skips by code and lists each code's distinct reasons, e.g. two skips for 9999
        // with reason A and one with B give "9999: A / B". Groups are joined with "; " after a
        // leading " Skipped - ".
        IEnumerable<string> segments = skipped
            .GroupBy(skip => skip.OperatingCompany)
            .Select(group =>
            {
                string name = OperatingCompanyNames.TryGetValue(group.Key, out string? friendly)
                    ? friendly
                    : group.Key;

                string reason = string.Join(" / ", group.Select(skip => skip.Reason).Distinct());

                return $"{name}: {reason}";
            });

        return " Skipped - " + string.Join("; ", segments);
    }
}
