/*
 * Parses the string built from SharedConnectionSettings back through SqlConnectionStringBuilder
 * and checks that, with these arguments, it uses integrated security and trusts the server
 * certificate, leaving out the supplied sa login and any password.
 */
using Dormetor.Data;
using Microsoft.Data.SqlClient;
using Xunit;

namespace Dormetor.Tests.Data;

public class SharedConnectionSettingsTests
{
    [Fact]
    public void ToConnectionString_WithIntegratedSecurity_CarriesNoSqlLogin()
    {
        var settings = new SharedConnectionSettings("POS01\\SQLEXPRESS", "LERMH", false, "sa", null);

        var built = new SqlConnectionStringBuilder(settings.ToConnectionString());

        Assert.Equal(("POS01\\SQLEXPRESS", "LERMH", true, true), (built.DataSource, built.InitialCatalog, built.IntegratedSecurity, built.TrustServerCertificate));
        Assert.Equal(("", ""), (built.UserID, built.Password));
    }
}
