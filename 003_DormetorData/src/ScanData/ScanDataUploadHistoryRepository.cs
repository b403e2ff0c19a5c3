using Dapper;
using Microsoft.Data.SqlClient;
using Dormetor.Domain;

namespace Dormetor.Data.ScanData;

/// <summary>
/// One row per upload attempt; a week may hold several failed rows but the claim query allows at
/// most one success.
/// </summary>
public sealed class ScanDataUploadHistoryRepository
{
    private readonly string _connectionString;

    public ScanDataUploadHistoryRepository(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Atomically claims the week by inserting the row only when no prior row for the same week blocks the attempt.
    /// With <paramref name="blockOnAnyAttempt"/> any existing row for the week blocks the claim;
    /// otherwise only a successful row blocks, so a week whose earlier attempts failed can be tried again.
    /// Uses UPDLOCK+HOLDLOCK so the block decision and the insert are a single exclusive unit.
    /// </summary>
    public bool TryClaim(ScanDataUploadHistoryEntry claim, bool blockOnAnyAttempt)
    {
        using var connection = new SqlConnection(_connectionString);
        // Adds BlockOnAnyAttempt alongside the entry's own properties, since the query needs it
        // but the entry doesn't carry it.
        var p = new DynamicParameters(claim);
        p.Add("BlockOnAnyAttempt", blockOnAnyAttempt);
        // Exactly one inserted row means the claim was won; zero means a blocking row already
        // exists for the week.
        return connection.Execute(
                   """
                   INSERT INTO ScanDataUploadHistory
                       (Id, WeekEndingDate, FileName, LineCount, Success, ErrorMessage, TriggerType, UploadedAtUtc)
                     SELECT @Id, @WeekEndingDate, @FileName, @LineCount, @Success, @ErrorMessage, @TriggerType, @UploadedAtUtc
                     WHERE NOT EXISTS (
                         SELECT 1 FROM ScanDataUploadHistory WITH (UPDLOCK, HOLDLOCK)
                         WHERE WeekEndingDate = @WeekEndingDate AND (Success = 1 OR @BlockOnAnyAttempt = 1))
                   """, p) == 1;
    }

    /// <summary>
    /// Stamps UploadedAtUtc with the server clock at completion, replacing the claim-time value, so
    /// GetRecent orders by finish time.
    /// </summary>
    public void Complete(Guid id, bool success, string? errorMessage)
    {
        using var connection = new SqlConnection(_connectionString);
        connection.Execute(
            "UPDATE ScanDataUploadHistory SET Success = @success, ErrorMessage = @errorMessage, UploadedAtUtc = SYSUTCDATETIME() WHERE Id = @id",
            new { id, success, errorMessage });
    }

    /// <summary>
    /// Counts rows whatever their outcome, failed and in-progress claims included.
    /// </summary>
    public bool HasAnyAttempt(DateTime weekEndingDate)
    {
        using var connection = new SqlConnection(_connectionString);
        var count = connection.ExecuteScalar<int>(
            "SELECT COUNT(1) FROM ScanDataUploadHistory WHERE WeekEndingDate = @weekEndingDate",
            new { weekEndingDate });
        return count > 0;
    }

    /// <summary>
    /// Newest first by UploadedAtUtc, at most take rows.
    /// </summary>
    public IReadOnlyList<ScanDataUploadHistoryEntry> GetRecent(int take = 25)
    {
        using var connection = new SqlConnection(_connectionString);
        return connection.Query<ScanDataUploadHistoryEntry>(
            """
            SELECT TOP (@take) Id, WeekEndingDate, FileName, LineCount, Success, ErrorMessage, TriggerType, UploadedAtUtc
              FROM ScanDataUploadHistory
              ORDER BY UploadedAtUtc DESC
            """,
            new { take }).ToList();
    }
}
