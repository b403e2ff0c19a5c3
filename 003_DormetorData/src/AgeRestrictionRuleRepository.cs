/*
 * Stores and reads age-restriction rules in SQL Server through Dapper, opening a new connection
 * for each call. Save upserts a rule keyed by its Id and writes the scope type as its enum name.
 * FindById, GetAll and GetEnabled read rows back, and Map rebuilds each rule through
 * AgeRestrictionRule.Restore, parsing the stored name back into AgeRestrictionScopeType. That enum
 * name is the contract between writing and reading: if a scope-type member is renamed, rows saved
 * under the old name make Enum.Parse throw on every read that reaches them.
 */
using System;
using System.Collections.Generic;
using Dapper;
using Microsoft.Data.SqlClient;
using Dormetor.Domain;
using Dormetor.Domain.Ports;

namespace Dormetor.Data;

// Dapper implementation of IAgeRestrictionRuleRepository. Table: AgeRestrictionRule.
// Age-restriction configuration path, NOT the checkout hot path.
public sealed class AgeRestrictionRuleRepository : IAgeRestrictionRuleRepository
{
    private readonly string _connectionString;

    public AgeRestrictionRuleRepository(string connectionString) => _connectionString = connectionString;

    public void Save(AgeRestrictionRule rule)
    {
        using var conn = new SqlConnection(_connectionString);
        // HOLDLOCK keeps the match check and the insert-or-update under one lock, so two
        // concurrent saves of the same new Id cannot both take the INSERT branch. Every column is
        // overwritten on a match, so Save replaces the whole rule rather than patching it, and a
        // null ScopeId clears the stored scope.
        conn.Execute(
            "MERGE AgeRestrictionRule WITH (HOLDLOCK) AS target\r\n" +
              "              USING (SELECT @Id AS Id) AS source\r\n" +
              "              ON target.Id = source.Id\r\n" +
              "              WHEN MATCHED THEN UPDATE SET\r\n" +
              "                  Name = @Name, IsEnabled = @IsEnabled, MinimumAge = @MinimumAge,\r\n" +
              "                  ScopeType = @ScopeType, ScopeId = @ScopeId\r\n" +
              "              WHEN NOT MATCHED THEN INSERT\r\n" +
              "                  (Id, Name, IsEnabled, MinimumAge, ScopeType, ScopeId)\r\n" +
              "              VALUES\r\n" +
              "                  (@Id, @Name, @IsEnabled, @MinimumAge, @ScopeType, @ScopeId);",
            new
            {
                rule.Id,
                rule.Name,
                rule.IsEnabled,
                rule.MinimumAge,
                ScopeType = rule.ScopeType.ToString(),
                rule.ScopeId
            });
    }

    public AgeRestrictionRule? FindById(Guid id)
    {
        using var conn = new SqlConnection(_connectionString);
        // SELECT * is mapped onto AgeRestrictionRuleRow by column name. A missing Id yields null
        // rather than an exception.
        var row = conn.QuerySingleOrDefault<AgeRestrictionRuleRow>(
            "SELECT * FROM AgeRestrictionRule WHERE Id = @id",
            new { id });
        return row == null ? null : Map(row);
    }

    public IReadOnlyList<AgeRestrictionRule> GetAll()
    {
        using var conn = new SqlConnection(_connectionString);
        // Rows come back sorted by Name, and an empty table gives an empty list, never null.
        var rows = conn.Query<AgeRestrictionRuleRow>("SELECT * FROM AgeRestrictionRule ORDER BY Name");
        var result = new List<AgeRestrictionRule>();
        foreach (var row in rows)
        {
            result.Add(Map(row));
        }
        return result;
    }

    public IReadOnlyList<AgeRestrictionRule> GetEnabled()
    {
        using var conn = new SqlConnection(_connectionString);
        // The enabled filter runs in SQL, so disabled rules are never mapped. Ordering by Name
        // matches GetAll.
        var rows = conn.Query<AgeRestrictionRuleRow>(
            "SELECT * FROM AgeRestrictionRule WHERE IsEnabled = 1 ORDER BY Name");
        var result = new List<AgeRestrictionRule>();
        foreach (var row in rows)
        {
            result.Add(Map(row));
        }
        return result;
    }

    /// <summary>
    /// Enum.Parse is case-sensitive and throws on a name with no matching AgeRestrictionScopeType
    /// member, so one bad row makes the whole GetAll or GetEnabled call fail.
    /// </summary>
    private static AgeRestrictionRule Map(AgeRestrictionRuleRow row) => AgeRestrictionRule.Restore(
        row.Id,
        row.Name,
        row.IsEnabled,
        row.MinimumAge,
        (AgeRestrictionScopeType)Enum.Parse(typeof(AgeRestrictionScopeType), row.ScopeType),
        row.ScopeId);

    private sealed class AgeRestrictionRuleRow
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool IsEnabled { get; set; }
        public int MinimumAge { get; set; }
        public string ScopeType { get; set; } = string.Empty;
        public string? ScopeId { get; set; }
    }
}
