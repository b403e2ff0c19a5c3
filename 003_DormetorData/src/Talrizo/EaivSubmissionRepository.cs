using Dapper;
using Microsoft.Data.SqlClient;

namespace Dormetor.Data.Talrizo;

/// <summary>
/// The EAIV submission queue in the <c>EaivSubmission</c> table: the POS parts enqueue rows, the
/// Admin submits the pending ones and marks each outcome.
/// </summary>
public sealed class EaivSubmissionRepository
{
    private const string Columns =
        "RequestGuid, OperatingMode, AccountNumber, FirstName, LastName, Address1, City, State, Zip, " +
        "DateOfBirth, Email, CreatedAt, SentAt, Status, LastError, Attempts";

    private readonly string _connectionString;

    public EaivSubmissionRepository(string connectionString)
    {
        _connectionString = connectionString;
    }

    public void Enqueue(EaivSubmissionRow row)
    {
        using var connection = new SqlConnection(_connectionString);
        connection.Execute(
            "INSERT INTO EaivSubmission (" + Columns + @")
             VALUES (@RequestGuid, @OperatingMode, @AccountNumber, @FirstName, @LastName, @Address1, @City, @State, @Zip,
                     @DateOfBirth, @Email, @CreatedAt, @SentAt, @Status, @LastError, @Attempts)",
            row);
    }

    /// <summary>
    /// Rows not yet sent, oldest first. A failed row stays unsent, so the next run tries it again.
    /// </summary>
    public IReadOnlyList<EaivSubmissionRow> GetPending()
    {
        using var connection = new SqlConnection(_connectionString);
        return connection.Query<EaivSubmissionRow>(
            "SELECT " + Columns + " FROM EaivSubmission WHERE SentAt IS NULL ORDER BY CreatedAt").ToList();
    }

    /// <summary>
    /// The proxy's status text becomes the row's Status, and any earlier error is cleared.
    /// </summary>
    public void MarkSubmitted(Guid requestGuid, string externalStatus, DateTime sentAt)
    {
        using var connection = new SqlConnection(_connectionString);
        connection.Execute(
            "UPDATE EaivSubmission SET Status = @externalStatus, SentAt = @sentAt, LastError = NULL, Attempts = Attempts + 1 WHERE RequestGuid = @requestGuid",
            new { requestGuid, externalStatus, sentAt });
    }

    public void MarkFailed(Guid requestGuid, string error)
    {
        using var connection = new SqlConnection(_connectionString);
        connection.Execute(
            "UPDATE EaivSubmission SET Status = 'Failed', LastError = @error, Attempts = Attempts + 1 WHERE RequestGuid = @requestGuid",
            new { requestGuid, error });
    }
}
