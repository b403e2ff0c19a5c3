/*
 * Runs the SQL script embedded in this assembly whose resource name ends with Schema.sql, sending
 * it as one command on a connection the caller supplies. The method neither opens nor disposes
 * that connection.
 */
using System.Reflection;

namespace Dormetor.Data;

public static class SchemaInstaller
{
    /// <summary>
    /// Reads the embedded Schema.sql resource and executes it on the given connection.
    /// </summary>
    public static void Install(System.Data.IDbConnection connection)
    {
        var script = ReadEmbeddedScript();

        using var command = connection.CreateCommand();
        command.CommandText = script;
        command.ExecuteNonQuery();
    }

    private static string ReadEmbeddedScript()
    {
        var assembly = typeof(SchemaInstaller).GetTypeInfo().Assembly;
        // The match is ordinal and case-sensitive, and the first matching name wins. If no
        // resource matches, the method throws before any SQL runs.
        var resourceName = Array.Find(assembly.GetManifestResourceNames(), n => n.EndsWith("Schema.sql", StringComparison.Ordinal))
            ?? throw new InvalidOperationException("Schema.sql embedded resource not found.");

        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("Schema.sql embedded resource stream could not be opened.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
