/*
 * Keeps the custom-redemption settings as one row fixed at Id 1, with the authorized role list
 * stored as a JSON string. Get reads that row and falls back to CustomRedemptionSettings.Empty
 * when it does not exist yet. Save upserts the same fixed key, so this class never writes a second
 * settings row.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Dormetor.Domain;
using Dormetor.Domain.Ports;

namespace Dormetor.Data;

// Dapper implementation of ICustomRedemptionSettingsRepository. Configuration-only path; uses the
// JsonStringList helper shared with the other repositories in this library.
public sealed class CustomRedemptionSettingsRepository : ICustomRedemptionSettingsRepository
{
    private readonly string _connectionString;

    public CustomRedemptionSettingsRepository(string connectionString) => _connectionString = connectionString;

    public CustomRedemptionSettings Get()
    {
        using var conn = new SqlConnection(_connectionString);
        // A NULL JSON column is replaced with "[]", so it deserializes to an empty role list
        // instead of passing null to JsonStringList.
        var row = conn.QuerySingleOrDefault<Row>(
            "SELECT AuthorizedPosUserRolesJson, Enabled FROM CustomRedemptionSettings WHERE Id = 1");
        return row == null
            ? CustomRedemptionSettings.Empty
            : new CustomRedemptionSettings(
                JsonStringList.Deserialize(row.AuthorizedPosUserRolesJson ?? "[]"),
                row.Enabled);
    }

    public void Save(CustomRedemptionSettings settings)
    {
        using var conn = new SqlConnection(_connectionString);
        // HOLDLOCK makes the first insert and later updates of row 1 atomic, so two concurrent
        // first saves cannot both insert. Both columns are overwritten, which replaces the whole
        // role list on every save.
        conn.Execute(
            "MERGE CustomRedemptionSettings WITH (HOLDLOCK) AS target\r\n" +
              "              USING (SELECT 1 AS Id) AS source\r\n" +
              "              ON target.Id = source.Id\r\n" +
              "              WHEN MATCHED THEN UPDATE SET AuthorizedPosUserRolesJson = @roles, Enabled = @enabled\r\n" +
              "              WHEN NOT MATCHED THEN INSERT (Id, AuthorizedPosUserRolesJson, Enabled) VALUES (1, @roles, @enabled);",
            new { roles = JsonStringList.Serialize(settings.AuthorizedPosUserRoles), enabled = settings.Enabled });
    }

    private sealed class Row
    {
        public string? AuthorizedPosUserRolesJson { get; set; }
        public bool Enabled { get; set; }
    }
}
