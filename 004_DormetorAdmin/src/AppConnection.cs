using Microsoft.Data.SqlClient;
using Dormetor.Data;

namespace Dormetor.Admin;

/// <summary>
/// Process-wide settings read by the views and pickers; they must be set before any of those are
/// created.
/// </summary>
public static class AppConnection
{
    public static string ConnectionString { get; set; } = string.Empty;

    // Default table names. The connection screen can override them
    // with the tables actually used by the POS in use.
    public static string ItemTable { get; set; } = "Item";
    public static string DepartmentTable { get; set; } = "Department";
    public static string CategoryTable { get; set; } = "Category";

    /// <summary>
    /// Opens its own connection, so a bad connection string throws here rather than later in a
    /// view.
    /// </summary>
    public static void EnsureSchemaInstalled(string connectionString)
    {
        using var connection = new SqlConnection(connectionString);
        connection.Open();
        SchemaInstaller.Install(connection);
    }
}
