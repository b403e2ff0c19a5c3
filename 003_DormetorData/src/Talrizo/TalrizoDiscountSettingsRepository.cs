using Dapper;
using Microsoft.Data.SqlClient;
using Dormetor.Data.Pos;

namespace Dormetor.Data.Talrizo
{
    /// <summary>
    /// Pull-account lookup settings: RCN (the configurable redemption customer number) and the AccountInfo proxy URL.
    /// </summary>
    public sealed record TalrizoPullSettings(string? Rcn, string? ProxyBaseUrl);

    /// <summary>
    /// Reads/writes the Talrizo-specific POS-local settings kept in the single-row <c>TalrizoDiscountSettings</c>
    /// table: the ReasonCode, the pull-account lookup settings (RCN + proxy URL), the EAIV mode and the Customer
    /// column the scan's document-number key is stored in.
    /// </summary>
    public sealed class TalrizoDiscountSettingsRepository
    {
        private readonly string _connectionString;

        public TalrizoDiscountSettingsRepository(string connectionString)
        {
            _connectionString = connectionString;
        }

        public string? GetReasonCode()
        {
            using var db = new SqlConnection(_connectionString);
            // Only the row with Id = 1 is ever read; with no row this returns null.
            return db.QuerySingleOrDefault<string?>("SELECT ReasonCode FROM TalrizoDiscountSettings WHERE Id = 1");
        }

        public void SaveReasonCode(string? reasonCode) => SingletonSettingUpsert.Set(
            _connectionString, "TalrizoDiscountSettings", "ReasonCode", reasonCode);

        public TalrizoPullSettings GetPullSettings()
        {
            using var db = new SqlConnection(_connectionString);
            // Before any save the row does not exist, so both settings come back null instead of
            // the whole result being null.
            return db.QuerySingleOrDefault<TalrizoPullSettings>(
                "SELECT Rcn, ProxyBaseUrl FROM TalrizoDiscountSettings WHERE Id = 1")
                ?? new TalrizoPullSettings(null, null);
        }

        public void SavePullSettings(string? rcn, string? proxyBaseUrl)
        {
            // A single MERGE with HOLDLOCK, so two concurrent first-ever saves cannot both insert the singleton row.
            using var db = new SqlConnection(_connectionString);
            // Rcn and ProxyBaseUrl are always written together; passing null for one clears it.
            db.Execute(
                @"MERGE TalrizoDiscountSettings WITH (HOLDLOCK) AS target
              USING (SELECT 1 AS Id) AS source
              ON target.Id = source.Id
              WHEN MATCHED THEN UPDATE SET Rcn = @rcn, ProxyBaseUrl = @proxyBaseUrl
              WHEN NOT MATCHED THEN INSERT (Id, Rcn, ProxyBaseUrl) VALUES (1, @rcn, @proxyBaseUrl);",
                new { rcn, proxyBaseUrl });
        }

        /// <summary>
        /// The EAIV verification mode; "Off" when unset or blank.
        /// </summary>
        public string GetEaivMode()
        {
            using var db = new SqlConnection(_connectionString);
            string? value = db.QuerySingleOrDefault<string?>("SELECT EaivMode FROM TalrizoDiscountSettings WHERE Id = 1");
            // Only exact stored text is returned; any non-blank value is passed through unchanged.
            return string.IsNullOrWhiteSpace(value) ? "Off" : value;
        }

        public void SaveEaivMode(string? eaivMode) => SingletonSettingUpsert.Set(
            _connectionString, "TalrizoDiscountSettings", "EaivMode", eaivMode);

        /// <summary>
        /// RMH's Customer custom-text column the scan's document-number key is persisted to. Null when unset or
        /// when the stored value is not one of <see cref="CustomerCustomTextColumns"/>.
        /// </summary>
        public string? GetDocumentIdColumn()
        {
            using var db = new SqlConnection(_connectionString);
            string? value = db.QuerySingleOrDefault<string?>("SELECT DocumentIdColumn FROM TalrizoDiscountSettings WHERE Id = 1");
            // A stored value that is no longer an allowed column is treated as unset, so a bad row
            // can never reach the SQL built from it.
            return CustomerCustomTextColumns.IsValid(value) ? value : null;
        }

        public void SaveDocumentIdColumn(string? column)
        {
            // Null is allowed and clears the setting; any other value must be a known custom-text
            // column, so the value read back later is always valid.
            if (column is not null && !CustomerCustomTextColumns.IsValid(column))
            {
                throw new System.ArgumentException(
                    $"'{column}' is not one of RMH's Customer custom-text columns ({string.Join(", ", CustomerCustomTextColumns.All)}).", nameof(column));
            }
            SingletonSettingUpsert.Set(_connectionString, "TalrizoDiscountSettings", "DocumentIdColumn", column);
        }
    }
}
