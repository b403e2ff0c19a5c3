/*
 * Writes one column of a settings table meant to hold a single row with Id 1, inserting that row
 * on first use. Table and column names cannot be SQL parameters, so they are checked against a
 * plain-identifier pattern before being pasted into the statement. The value itself travels as a
 * parameter.
 */
using System;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Dormetor.Data;

/// <summary>
/// Upsert helper for single-row settings tables.
/// </summary>
internal static class SingletonSettingUpsert
{
    /// <summary>
    /// Accepts name or schema.name, e.g. dbo.Settings; rejects brackets, spaces, quotes and a
    /// second dot.
    /// </summary>
    private static readonly Regex IdentifierPattern =
        new Regex(@"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)?$");

    public static void Set<T>(string connectionString, string table, string column, T value)
    {
        table  = RequireIdentifier(table);
        column = RequireIdentifier(column);

        using var connection = new SqlConnection(connectionString);
        // HOLDLOCK keeps two concurrent first calls from both taking the insert branch and
        // colliding on Id 1.
        connection.Execute(
            $"MERGE {table} WITH (HOLDLOCK) AS target\r\n" +
            $"              USING (SELECT 1 AS Id) AS source\r\n" +
            $"              ON target.Id = source.Id\r\n" +
            $"              WHEN MATCHED THEN UPDATE SET {column} = @value\r\n" +
            $"              WHEN NOT MATCHED THEN INSERT (Id, {column}) VALUES (1, @value);",
            new { value });
    }

    private static string RequireIdentifier(string name)
    {
        if (name is null || !IdentifierPattern.IsMatch(name))
            throw new ArgumentException($"Invalid SQL identifier: {name}", nameof(name));
        return name;
    }
}
