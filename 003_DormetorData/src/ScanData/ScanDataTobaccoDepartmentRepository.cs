/*
 * Keeps the department ids treated as tobacco departments, each with an optional default
 * manufacturer, in ScanDataTobaccoDepartment. The record mirrors one row. The repository lists
 * rows ordered by department id, inserts or updates one by id, and deletes one, each call on its
 * own connection.
 */
using Dapper;
using Microsoft.Data.SqlClient;

namespace Dormetor.Data.ScanData;

public sealed record ScanDataTobaccoDepartment(int DepartmentId, string? DefaultManufacturer);

public sealed class ScanDataTobaccoDepartmentRepository
{
    private readonly string _connectionString;

    public ScanDataTobaccoDepartmentRepository(string connectionString)
    {
        _connectionString = connectionString;
    }

    public IReadOnlyList<ScanDataTobaccoDepartment> GetAll()
    {
        using var connection = new SqlConnection(_connectionString);
        return connection.Query<ScanDataTobaccoDepartment>(
            "SELECT DepartmentId, DefaultManufacturer FROM ScanDataTobaccoDepartment ORDER BY DepartmentId").ToList();
    }

    public void Upsert(int departmentId, string? defaultManufacturer)
    {
        using var connection = new SqlConnection(_connectionString);
        // HOLDLOCK makes the existence test and the write atomic, so concurrent saves of one
        // department yield one row. Passing a null manufacturer keeps the row and clears its
        // manufacturer.
        connection.Execute(
            """
            MERGE ScanDataTobaccoDepartment WITH (HOLDLOCK) AS target
              USING (SELECT @departmentId AS DepartmentId) AS source
              ON target.DepartmentId = source.DepartmentId
              WHEN MATCHED THEN UPDATE SET DefaultManufacturer = @defaultManufacturer
              WHEN NOT MATCHED THEN INSERT (DepartmentId, DefaultManufacturer) VALUES (@departmentId, @defaultManufacturer);
            """,
            new { departmentId, defaultManufacturer });
    }

    public void Remove(int departmentId)
    {
        using var connection = new SqlConnection(_connectionString);
        // Removing an absent department affects no rows and does not throw.
        connection.Execute("DELETE FROM ScanDataTobaccoDepartment WHERE DepartmentId = @departmentId", new { departmentId });
    }
}
