/*
 * Writes to a POS item table in SQL Server through Dapper: changing a price, inserting an item and
 * linking a child item to a parent by lookup code. Each method opens and disposes its own
 * connection, checks the table name with the same identifier rule the catalog reader uses, and
 * passes every value as a parameter. The update methods report whether any row was affected.
 */
using System;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Dormetor.Data.Pos;

public sealed class PosItemWriteAdapter
{
    /// <summary>
    /// TruncateDescription cuts longer descriptions to this length before insert.
    /// </summary>
    public const int MaxDescriptionLength = 30;

    private static readonly Regex IdentifierPattern = new("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

    /// <summary>
    /// Every row carrying the UPC is updated. The CASE reads the old Price, since SQL Server
    /// evaluates SET expressions against the row before the update, so an item previously priced 0
    /// gets PriceMustBeEntered cleared. Returns false when no row has the UPC.
    /// </summary>
    public bool UpdatePrice(string connectionString, string tableName, string upc, decimal price)
    {
        var table = QuoteIdentifier(tableName);
        using var connection = new SqlConnection(connectionString);
        var rows = connection.Execute(
            $"""
            UPDATE {table} SET PriceMustBeEntered = CASE WHEN Price = 0 THEN 0 ELSE PriceMustBeEntered END, Price = @price
               WHERE ItemLookupCode = @upc
            """,
            new { price, upc });
        return rows > 0;
    }

    /// <summary>
    /// A null taxId is stored as 0 through ISNULL, while department and category are inserted as
    /// given, including null.
    /// </summary>
    public void InsertItem(
        string connectionString,
        string tableName,
        string upc,
        string description,
        decimal price,
        decimal cost,
        int? departmentId,
        int? categoryId,
        int? taxId = null,
        bool priceMustBeEntered = false)
    {
        var table = QuoteIdentifier(tableName);
        using var connection = new SqlConnection(connectionString);
        connection.Execute(
            $"""
            INSERT INTO {table} (ItemLookupCode, Description, Price, Cost, DepartmentID, CategoryID, TaxID, PriceMustBeEntered)
               VALUES (@upc, @description, @price, @cost, @departmentId, @categoryId, ISNULL(@taxId, 0), @priceMustBeEntered)
            """,
            new
            {
                upc,
                description = TruncateDescription(description),
                price,
                cost,
                departmentId,
                categoryId,
                taxId,
                priceMustBeEntered,
            });
    }

    /// <summary>
    /// Sets the child's ParentItem to the ID of the row whose lookup code is parentUpc and stores
    /// the quantity; the inner join means nothing is updated, and false is returned, if either UPC
    /// is missing.
    /// </summary>
    public bool SetParent(string connectionString, string tableName, string childUpc, string parentUpc, decimal childQuantity)
    {
        var table = QuoteIdentifier(tableName);
        using var connection = new SqlConnection(connectionString);
        var rows = connection.Execute(
            $"""
            UPDATE child SET child.ParentItem = parent.ID, child.ParentQuantity = @childQuantity
               FROM {table} child
               INNER JOIN {table} parent ON parent.ItemLookupCode = @parentUpc
               WHERE child.ItemLookupCode = @childUpc
            """,
            new { childUpc, parentUpc, childQuantity });
        return rows > 0;
    }

    private static string TruncateDescription(string description)
    {
        // Null becomes an empty string; a 45-character description keeps only its first 30
        // characters.
        var text = description ?? string.Empty;
        return text.Length <= MaxDescriptionLength ? text : text.Substring(0, MaxDescriptionLength);
    }

    private static string QuoteIdentifier(string tableName)
    {
        if (string.IsNullOrWhiteSpace(tableName) || !IdentifierPattern.IsMatch(tableName))
        {
            throw new ArgumentException($"'{tableName}' is not a valid SQL table identifier.", nameof(tableName));
        }

        return $"[{tableName}]";
    }
}
