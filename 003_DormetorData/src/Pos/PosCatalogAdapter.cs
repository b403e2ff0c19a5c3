/*
 * Reads catalog and item data from a SQL Server POS database through Dapper. Each public method
 * opens its own SqlConnection from the given connection string and disposes it on return, so calls
 * share no state beyond the compiled identifier regex. Caller-supplied table names pass through
 * QuoteIdentifier before being spliced into SQL text, while every value travels as a Dapper
 * parameter. The UPC lookups run one query per batch yielded by SqlParameterBatch and merge the
 * rows into a case-insensitive dictionary keyed by ItemLookupCode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Dormetor.Data.Pos;

/// <summary>
/// DepartmentId is non-nullable because GetItemClassifications drops rows with a null DepartmentID;
/// category and tax stay nullable as read.
/// </summary>
public sealed record ItemClassification(
    int DepartmentId,
    int? CategoryId,
    int? TaxId);

public sealed class PosCatalogAdapter
{
    /// <summary>
    /// Allows only ASCII letters, digits and underscores with a non-digit first character, so a
    /// matching name holds no ']' or whitespace and can be wrapped in brackets as-is; a
    /// schema-qualified name such as dbo.Item does not match.
    /// </summary>
    private static readonly Regex IdentifierPattern = new("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

    /// <summary>
    /// Lists base tables only, excluding views, from every schema visible to the connection, sorted
    /// by name; names come back unqualified.
    /// </summary>
    public IReadOnlyList<string> GetTableNames(string connectionString)
    {
        using var connection = new SqlConnection(connectionString);
        return connection.Query<string>(
            "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE' ORDER BY TABLE_NAME")
            .ToList();
    }

    /// <summary>
    /// Expects the named table to have ID and Name columns; aliasing ID to Id lets Dapper map each
    /// row onto CatalogEntry.
    /// </summary>
    public IReadOnlyList<CatalogEntry> GetDepartments(string connectionString, string tableName)
    {
        var table = QuoteIdentifier(tableName);
        using var connection = new SqlConnection(connectionString);
        return connection.Query<CatalogEntry>($"SELECT ID AS Id, Name FROM {table} ORDER BY Name").ToList();
    }

    /// <summary>
    /// Same query shape as GetDepartments, run against whichever table the caller names.
    /// </summary>
    public IReadOnlyList<CatalogEntry> GetCategories(string connectionString, string tableName)
    {
        var table = QuoteIdentifier(tableName);
        using var connection = new SqlConnection(connectionString);
        return connection.Query<CatalogEntry>($"SELECT ID AS Id, Name FROM {table} ORDER BY Name").ToList();
    }

    /// <summary>
    /// UPCs that are not found, or whose row has a null DepartmentID, are simply absent from the
    /// result. Keys ignore case, and when several rows share one lookup code, the last row read
    /// wins.
    /// </summary>
    public IReadOnlyDictionary<string, ItemClassification> GetItemClassifications(
        string connectionString,
        string itemTableName,
        IReadOnlyList<string> upcs)
    {
        var result = new Dictionary<string, ItemClassification>(StringComparer.OrdinalIgnoreCase);
        var itemTable = QuoteIdentifier(itemTableName);

        using var connection = new SqlConnection(connectionString);
        // Dapper expands the IN @upcs list into one parameter per element; each batch becomes its
        // own query, and all batches fill the same dictionary.
        foreach (var batch in SqlParameterBatch.Batches(upcs))
        {
            var rows = connection.Query<(string ItemLookupCode, int DepartmentID, int? CategoryID, int? TaxID)>(
                $"SELECT ItemLookupCode, DepartmentID, CategoryID, TaxID FROM {itemTable} WHERE ItemLookupCode IN @upcs AND DepartmentID IS NOT NULL",
                new { upcs = batch });

            foreach (var row in rows)
            {
                result[row.ItemLookupCode] = new ItemClassification(row.DepartmentID, row.CategoryID, row.TaxID);
            }
        }

        return result;
    }

    public IReadOnlyList<CatalogEntry> GetTaxes(string connectionString)
    {
        using var connection = new SqlConnection(connectionString);
        // The ItemTax table name is fixed here, and Description is aliased to Name so the rows map
        // to CatalogEntry.
        return connection.Query<CatalogEntry>("SELECT ID AS Id, Description AS Name FROM ItemTax ORDER BY Description")
            .ToList();
    }

    /// <summary>
    /// Returns at most 100 active items (Inactive 0 or NULL) whose code or description contains the
    /// term, each named 'code - description'. ISNULL keeps a null description from turning the
    /// whole concatenated name null.
    /// </summary>
    public IReadOnlyList<CatalogEntry> SearchItems(string connectionString, string tableName, string? searchTerm)
    {
        var table = QuoteIdentifier(tableName);
        using var connection = new SqlConnection(connectionString);
        var sql = $"""
            SELECT TOP 100 ID AS Id,
                            ItemLookupCode + ' - ' + ISNULL(Description, '') AS Name
                     FROM {table}
                     WHERE (Inactive = 0 OR Inactive IS NULL)
                       AND (@term IS NULL OR ItemLookupCode LIKE @likeTerm OR Description LIKE @likeTerm)
                     ORDER BY Description
            """;
        // A null, empty or whitespace-only term becomes null, which makes '@term IS NULL' true so
        // every active item matches; otherwise ' cola ' becomes the LIKE pattern '%cola%'.
        var term = searchTerm?.Trim();
        var filter = string.IsNullOrEmpty(term) ? null : term;
        var like = filter is null ? null : $"%{filter}%";
        return connection.Query<CatalogEntry>(sql, new { term = filter, likeTerm = like }).ToList();
    }

    public IReadOnlyDictionary<string, PosItemLookupResult> GetItemsByLookupCodes(
        string connectionString,
        string itemTableName,
        IReadOnlyList<string> upcs)
    {
        var result = new Dictionary<string, PosItemLookupResult>(StringComparer.OrdinalIgnoreCase);
        // An empty UPC list returns an empty dictionary without opening a connection.
        if (upcs.Count == 0)
        {
            return result;
        }

        var itemTable = QuoteIdentifier(itemTableName);
        using var connection = new SqlConnection(connectionString);

        // Unlike GetItemClassifications, rows with a null DepartmentID are kept here, and
        // department and category pass through as nullable.
        foreach (var batch in SqlParameterBatch.Batches(upcs))
        {
            var rows = connection.Query<ItemRow>(
                $"SELECT ItemLookupCode, ID AS Id, Description, DepartmentID, CategoryID FROM {itemTable} WHERE ItemLookupCode IN @upcs",
                new { upcs = batch });

            foreach (var row in rows)
            {
                result[row.ItemLookupCode] = new PosItemLookupResult(row.Id, row.Description, row.DepartmentID, row.CategoryID);
            }
        }

        return result;
    }

    public IReadOnlyList<string> GetItemLookupCodesByDepartmentIds(
        string connectionString,
        string itemTableName,
        IReadOnlyList<int> departmentIds)
    {
        // An empty id list returns an empty array without touching the database; otherwise the
        // codes of all active items in any listed department come back, unsorted and not
        // de-duplicated.
        if (departmentIds.Count == 0)
        {
            return Array.Empty<string>();
        }

        var itemTable = QuoteIdentifier(itemTableName);
        using var connection = new SqlConnection(connectionString);
        return connection.Query<string>(
            $"SELECT ItemLookupCode FROM {itemTable} WHERE DepartmentID IN @departmentIds AND (Inactive = 0 OR Inactive IS NULL)",
            new { departmentIds })
            .ToList();
    }

    /// <summary>
    /// Validates, then brackets a table name: 'Item' becomes '[Item]', while null, whitespace or
    /// 'Item Table' throw ArgumentException before any SQL is built.
    /// </summary>
    private static string QuoteIdentifier(string tableName)
    {
        if (string.IsNullOrWhiteSpace(tableName) || !IdentifierPattern.IsMatch(tableName))
        {
            throw new ArgumentException($"'{tableName}' is not a valid SQL table identifier.", nameof(tableName));
        }

        return $"[{tableName}]";
    }

    /// <summary>
    /// Row shape for GetItemsByLookupCodes; Dapper matches the selected column names, with ID
    /// aliased to Id, to these properties.
    /// </summary>
    private sealed class ItemRow
    {
        public string ItemLookupCode { get; set; } = string.Empty;
        public int Id { get; set; }
        public string? Description { get; set; }
        public int? DepartmentID { get; set; }
        public int? CategoryID { get; set; }
    }
}
