/*
 * Describes where the shared SQL database lives and how to log in, and turns that into a SqlClient
 * connection string. SharedConnectionSettingsStore keeps the record as JSON in the machine-wide
 * application data folder. ToConnectionString passes EncryptedSqlPassword to DecryptPassword, so a
 * caller must store a password that has been through EncryptPassword before saving. Blank
 * table-name overrides fall back to Item, Department and Category.
 */
namespace Dormetor.Data;

/// <summary>
/// Shared SQL connection settings persisted for cross-app startup use.
/// </summary>
public sealed record SharedConnectionSettings(
    string Server,
    string Database,
    bool UseSqlAuthentication,
    string? SqlUserId,
    string? EncryptedSqlPassword,
    string? ItemTable = null,
    string? DepartmentTable = null,
    string? CategoryTable = null)
{
    /// <summary>Physical SQL table name for item rows.</summary>
    public string EffectiveItemTable
        => string.IsNullOrWhiteSpace(ItemTable) ? "Item" : ItemTable;

    /// <summary>Physical SQL table name for department rows.</summary>
    public string EffectiveDepartmentTable
        => string.IsNullOrWhiteSpace(DepartmentTable) ? "Department" : DepartmentTable;

    /// <summary>Physical SQL table name for category rows.</summary>
    public string EffectiveCategoryTable
        => string.IsNullOrWhiteSpace(CategoryTable) ? "Category" : CategoryTable;

    /// <summary>
    /// Builds a new string on each call, so the stored password is decrypted here rather than when
    /// the settings are loaded.
    /// </summary>
    public string ToConnectionString()
    {
        var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder
        {
            DataSource          = Server,
            InitialCatalog      = Database,
            TrustServerCertificate = true
        };

        if (UseSqlAuthentication)
        {
            builder.IntegratedSecurity = false;
            builder.UserID             = SqlUserId ?? string.Empty;
            // A null stored password gives an empty password rather than an error. A non-null
            // value must be the Base64 DPAPI output of EncryptPassword, or decryption throws.
            builder.Password           = EncryptedSqlPassword is null
                ? string.Empty
                : SharedConnectionSettingsStore.DecryptPassword(EncryptedSqlPassword);
        }
        else
        {
            // Under Windows authentication UserID and Password are left unset, so any stored user
            // name or password is ignored.
            builder.IntegratedSecurity = true;
        }

        return builder.ConnectionString;
    }
}

public static class SharedConnectionSettingsStore
{
    /// <summary>
    /// Fixed extra entropy passed to DPAPI. EncryptPassword and DecryptPassword must use the same
    /// bytes, so changing this string makes every saved password unreadable.
    /// </summary>
    private static readonly byte[] Entropy =
        System.Text.Encoding.UTF8.GetBytes("Dormetor.Data.SharedConnectionSettings.v1");

    /// <summary>
    /// Sits under CommonApplicationData, so every application and user on the machine reads and
    /// writes the same file.
    /// </summary>
    private static readonly string SettingsPath = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
        "Dormetor",
        "connection.settings.json");

    /// <summary>
    /// Returns null both when no file exists and when reading or parsing fails, so a missing file
    /// and a corrupt one look the same to the caller.
    /// </summary>
    public static SharedConnectionSettings? TryLoad()
    {
        try
        {
            if (!System.IO.File.Exists(SettingsPath))
                return null;

            var json = System.IO.File.ReadAllText(SettingsPath);
            return System.Text.Json.JsonSerializer.Deserialize<SharedConnectionSettings>(json);
        }
        catch
        {
            return null;
        }
    }

    public static void Save(SharedConnectionSettings settings)
    {
        // Creates the Dormetor folder when needed, then replaces any existing file whole.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SettingsPath)!);
        var json = System.Text.Json.JsonSerializer.Serialize(settings);
        System.IO.File.WriteAllText(SettingsPath, json);
    }

    /// <summary>Encrypts a SQL password using DPAPI (current Windows user scope).</summary>
    public static string EncryptPassword(string plainPassword)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(plainPassword);
        var encrypted = System.Security.Cryptography.ProtectedData.Protect(
            bytes, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        return System.Convert.ToBase64String(encrypted);
    }

    /// <summary>
    /// With CurrentUser scope, only the Windows account that ran EncryptPassword can decrypt the
    /// value; any other account gets a CryptographicException.
    /// </summary>
    internal static string DecryptPassword(string encryptedBase64)
    {
        var encrypted = System.Convert.FromBase64String(encryptedBase64);
        var bytes = System.Security.Cryptography.ProtectedData.Unprotect(
            encrypted, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        return System.Text.Encoding.UTF8.GetString(bytes);
    }
}
