/*
 * Persists scan-data store and SFTP settings as a single row with Id 1 in ScanDataSettings,
 * opening a new SqlConnection per call. The plain settings and the SFTP password travel
 * separately. GetSettings and SaveSettings never read or write the password column, while
 * GetSftpPassword and SaveSftpPassword handle only that column. The password is encrypted with
 * Windows DPAPI at machine scope and stored as Base64 text.
 */
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Microsoft.Data.SqlClient;
using Dormetor.Domain;

namespace Dormetor.Data.ScanData;

public sealed class ScanDataSettingsRepository
{
    // Stable app-specific DPAPI entropy for the persisted SFTP password.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Dormetor.Data.ScanDataSettings.v1");

    private readonly string _connectionString;

    public ScanDataSettingsRepository(string connectionString)
    {
        _connectionString = connectionString;
    }

    public ScanDataSettings GetSettings()
    {
        using var connection = new SqlConnection(_connectionString);
        // A missing row yields a settings object with every field null and ReportAotScanData
        // false, so callers never receive null.
        return connection.QuerySingleOrDefault<ScanDataSettings>(
                   """
                   SELECT RetailControlNumber, StoreNumber, StoreName, StoreAddress, StoreCity, StoreState, StoreZip4,
                            StoreTelephone, ProviderName, SftpHost, SftpUsername, ReportAotScanData, LoyaltyPromotionCode
                     FROM ScanDataSettings WHERE Id = 1
                   """) ?? new ScanDataSettings(null, null, null, null, null, null, null, null, null, null, null,
                                                false, null);
    }

    public void SaveSettings(ScanDataSettings settings)
    {
        using var connection = new SqlConnection(_connectionString);
        // MERGE on the fixed Id 1 creates the row on the first save and updates it afterwards, and
        // HOLDLOCK stops two first saves from both inserting. SftpEncryptedPassword is absent from
        // both column lists, so saving settings keeps the stored password.
        connection.Execute(
            """
            MERGE ScanDataSettings WITH (HOLDLOCK) AS target
              USING (SELECT 1 AS Id) AS source
              ON target.Id = source.Id
              WHEN MATCHED THEN UPDATE SET
                  RetailControlNumber = @RetailControlNumber, StoreNumber = @StoreNumber, StoreName = @StoreName,
                  StoreAddress = @StoreAddress, StoreCity = @StoreCity, StoreState = @StoreState, StoreZip4 = @StoreZip4,
                  StoreTelephone = @StoreTelephone, ProviderName = @ProviderName, SftpHost = @SftpHost,
                  SftpUsername = @SftpUsername, ReportAotScanData = @ReportAotScanData,
                  LoyaltyPromotionCode = @LoyaltyPromotionCode
              WHEN NOT MATCHED THEN INSERT
                  (Id, RetailControlNumber, StoreNumber, StoreName, StoreAddress, StoreCity, StoreState, StoreZip4,
                   StoreTelephone, ProviderName, SftpHost, SftpUsername, ReportAotScanData, LoyaltyPromotionCode)
              VALUES
                  (1, @RetailControlNumber, @StoreNumber, @StoreName, @StoreAddress, @StoreCity, @StoreState, @StoreZip4,
                   @StoreTelephone, @ProviderName, @SftpHost, @SftpUsername, @ReportAotScanData, @LoyaltyPromotionCode);
            """,
            settings);
    }

    public string? GetSftpPassword()
    {
        using var connection = new SqlConnection(_connectionString);
        var encrypted = connection.QuerySingleOrDefault<string?>(
            "SELECT SftpEncryptedPassword FROM ScanDataSettings WHERE Id = 1");
        // Null or empty stored text means no password has been saved.
        if (string.IsNullOrEmpty(encrypted)) return null;
        try
        {
            // LocalMachine scope lets any account on this machine decrypt the value, while
            // ciphertext copied from another machine fails and falls into the catch.
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(encrypted), Entropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            // Encrypted under a different machine, lost DPAPI keys, or corrupted — treat as not configured.
            return null;
        }
    }

    public void SaveSftpPassword(string? plaintextPassword)
    {
        string? encrypted = null;
        // A null or empty password stores null, which clears the saved password instead of
        // encrypting an empty string.
        if (!string.IsNullOrEmpty(plaintextPassword))
        {
            var bytes = Encoding.UTF8.GetBytes(plaintextPassword);
            var protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.LocalMachine);
            encrypted = Convert.ToBase64String(protectedBytes);
        }

        // Writes the Base64 text, or null, to the SftpEncryptedPassword column of the
        // ScanDataSettings singleton through SingletonSettingUpsert.Set.
        SingletonSettingUpsert.Set(_connectionString, "ScanDataSettings", "SftpEncryptedPassword", encrypted);
    }
}
