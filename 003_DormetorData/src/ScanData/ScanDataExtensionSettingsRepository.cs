/*
 * Reads and writes the single Enabled flag of the scan-data extension, kept in the
 * ScanDataExtensionSettings row whose Id is 1.
 */
using Dapper;
using Microsoft.Data.SqlClient;

namespace Dormetor.Data.ScanData;

public sealed class ScanDataExtensionSettingsRepository
{
  private readonly string _connectionString;

  public ScanDataExtensionSettingsRepository(string connectionString)
  {
    _connectionString = connectionString;
  }

  public bool GetEnabled()
  {
    using var connection = new SqlConnection(_connectionString);
    // A missing row or a NULL Enabled value reads as false.
    return connection.QuerySingleOrDefault<bool?>("SELECT Enabled FROM ScanDataExtensionSettings WHERE Id = 1") ?? false;
  }

  public void SetEnabled(bool enabled)
  {
    SingletonSettingUpsert.Set(_connectionString, "ScanDataExtensionSettings", "Enabled", enabled);
  }
}
