/*
 * Stores earn rules in the EarnRule table through Dapper and rebuilds domain EarnRule objects from
 * its rows. Save writes inside one serializable transaction. When the rule being saved is an
 * enabled BaseRate, Save first switches off the other enabled BaseRate rules and then upserts the
 * rule by Id. The read methods each open a short-lived connection, load rows into the private
 * EarnRuleRow shape and pass each row through Map. Enum fields are stored as their names and
 * parsed back, and the day of week is stored as its integer value.
 */
using Dapper; // Extension methods for SqlConnection/IDbConnection: Execute, Query, QuerySingleOrDefault.
using Microsoft.Data.SqlClient;
using Dormetor.Domain;
using Dormetor.Domain.Ports;
using System.Data;
using AppIsolationLevel = System.Data.IsolationLevel; // Avoid ambiguity with System.Transactions.IsolationLevel.

namespace Dormetor.Data;

/// <summary>Dapper-based SQL Server adapter for the EarnRule admin catalog.</summary>
public sealed class EarnRuleRepository : IEarnRuleRepository
{
    /// <summary>
    /// Each method builds and disposes its own SqlConnection from this string, so calls never share
    /// a connection.
    /// </summary>
    private readonly string _connectionString;
    public EarnRuleRepository(string connectionString) => _connectionString = connectionString;

    /// <summary>
    /// If either statement throws, the transaction is disposed without Commit and both the
    /// disabling UPDATE and the upsert are rolled back together.
    /// </summary>
    public void Save(EarnRule rule)
    {
        // One transaction + Serializable lock so concurrent saves cannot both pass the single-enabled-BaseRate
        // check and end up with two enabled BaseRate rules.
        using var connection = new SqlConnection(_connectionString);
        // Opened explicitly because BeginTransaction needs an open connection; the later Execute
        // calls reuse it inside the transaction.
        connection.Open();
        using var tx = connection.BeginTransaction(AppIsolationLevel.Serializable);

        // Saving a disabled BaseRate rule, or a rule of any other type, skips the UPDATE, so any
        // currently enabled BaseRate rule stays enabled.
        if (rule.RuleType == EarnRuleType.BaseRate && rule.IsEnabled)
        {
            // Only one BaseRate rule may be enabled: saving an enabled BaseRate disables every other
            // enabled BaseRate rule.
            connection.Execute(
                "UPDATE EarnRule SET IsEnabled = 0 WHERE RuleType = 'BaseRate' AND IsEnabled = 1 AND Id <> @Id",
                new { rule.Id }, transaction: tx);
        }

        // HOLDLOCK keeps the key range locked until commit, so two concurrent saves of the same
        // new Id cannot both take the NOT MATCHED branch. Enums are sent as names, for example
        // BaseRate, and null optional enums are sent as NULL. RecurringDayOfWeek is sent as an
        // int, so Monday is stored as 1.
        connection.Execute(
            @"MERGE EarnRule WITH (HOLDLOCK) AS target
              USING (SELECT @Id AS Id) AS source
              ON target.Id = source.Id
              WHEN MATCHED THEN UPDATE SET
                  Name = @Name, RuleType = @RuleType, IsEnabled = @IsEnabled,
                  DollarsPerPoint = @DollarsPerPoint, ExpirationMonths = @ExpirationMonths,
                  BonusType = @BonusType, BonusMultiplier = @BonusMultiplier, FlatPointsPerUnit = @FlatPointsPerUnit,
                  ScopeType = @ScopeType, ScopeId = @ScopeId, TimeWindowType = @TimeWindowType,
                  RecurringDayOfWeek = @RecurringDayOfWeek, RecurringStartTime = @RecurringStartTime,
                  RecurringEndTime = @RecurringEndTime, DateRangeStart = @DateRangeStart, DateRangeEnd = @DateRangeEnd
              WHEN NOT MATCHED THEN INSERT
                  (Id, Name, RuleType, IsEnabled, DollarsPerPoint, ExpirationMonths, BonusType, BonusMultiplier,
                   FlatPointsPerUnit, ScopeType, ScopeId, TimeWindowType, RecurringDayOfWeek, RecurringStartTime,
                   RecurringEndTime, DateRangeStart, DateRangeEnd)
              VALUES
                  (@Id, @Name, @RuleType, @IsEnabled, @DollarsPerPoint, @ExpirationMonths, @BonusType, @BonusMultiplier,
                   @FlatPointsPerUnit, @ScopeType, @ScopeId, @TimeWindowType, @RecurringDayOfWeek, @RecurringStartTime,
                   @RecurringEndTime, @DateRangeStart, @DateRangeEnd);",
            new
            {
                rule.Id, rule.Name, RuleType = rule.RuleType.ToString(), rule.IsEnabled,
                rule.DollarsPerPoint, rule.ExpirationMonths,
                BonusType = rule.BonusType?.ToString(), rule.BonusMultiplier, rule.FlatPointsPerUnit,
                ScopeType = rule.ScopeType?.ToString(), rule.ScopeId,
                TimeWindowType = rule.TimeWindowType?.ToString(),
                RecurringDayOfWeek = rule.RecurringDayOfWeek.HasValue ? (int?)rule.RecurringDayOfWeek.Value : null,
                rule.RecurringStartTime, rule.RecurringEndTime, rule.DateRangeStart, rule.DateRangeEnd
            }, transaction: tx);

        // Only here do the disabling UPDATE and the upsert become visible to other connections, as
        // one unit.
        tx.Commit();
    }

    /// <summary>
    /// Dapper opens the closed connection for the query. The method returns null when no row
    /// matches, and Dapper throws if more than one row comes back.
    /// </summary>
    public EarnRule? FindById(Guid id)
    {
        using var connection = new SqlConnection(_connectionString);
        var row = connection.QuerySingleOrDefault<EarnRuleRow>(
            "SELECT * FROM EarnRule WHERE Id = @id", new { id });
        return row is null ? null : Map(row);
    }

    /// <summary>
    /// Returns disabled rules as well, ordered by Name.
    /// </summary>
    public IReadOnlyList<EarnRule> GetAll()
    {
        using var connection = new SqlConnection(_connectionString);
        return connection.Query<EarnRuleRow>("SELECT * FROM EarnRule ORDER BY Name")
                         .Select(Map).ToList();
    }

    /// <summary>
    /// SQL filters only on IsEnabled; the time-window and date-range check runs in memory through
    /// each mapped rule's IsActiveAsOf, so every enabled row is loaded and parsed. Ordering by Name
    /// and then Id gives a stable order for rules with equal names, and Where keeps that order.
    /// </summary>
    public IReadOnlyList<EarnRule> GetActiveAsOf(DateTimeOffset asOf)
    {
        using var connection = new SqlConnection(_connectionString);
        return connection.Query<EarnRuleRow>("SELECT * FROM EarnRule WHERE IsEnabled = 1 ORDER BY Name, Id")
                         .Select(Map).Where(r => r.IsActiveAsOf(asOf)).ToList();
    }

    /// <summary>
    /// Enum.Parse here is case-sensitive and throws ArgumentException for a stored name that no
    /// enum member matches. NULL enum columns stay null, and the stored day number is cast back to
    /// DayOfWeek, so 1 becomes Monday.
    /// </summary>
    private static EarnRule Map(EarnRuleRow row) => EarnRule.Restore(
        row.Id, row.Name, (EarnRuleType)Enum.Parse(typeof(EarnRuleType), row.RuleType), row.IsEnabled,
        row.DollarsPerPoint, row.ExpirationMonths,
        row.BonusType is null ? null : (EarnBonusType?)Enum.Parse(typeof(EarnBonusType), row.BonusType),
        row.BonusMultiplier, row.FlatPointsPerUnit,
        row.ScopeType is null ? null : (EarnScopeType?)Enum.Parse(typeof(EarnScopeType), row.ScopeType),
        row.ScopeId,
        row.TimeWindowType is null ? null : (EarnTimeWindowType?)Enum.Parse(typeof(EarnTimeWindowType), row.TimeWindowType),
        row.RecurringDayOfWeek.HasValue ? (DayOfWeek?)row.RecurringDayOfWeek.Value : null,
        row.RecurringStartTime, row.RecurringEndTime, row.DateRangeStart, row.DateRangeEnd);

    /// <summary>
    /// Dapper fills these properties by matching column names. Enum columns are held as strings and
    /// the day of week as an int until Map converts them.
    /// </summary>
    private sealed class EarnRuleRow
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string RuleType { get; set; } = string.Empty;
        public bool IsEnabled { get; set; }
        public decimal? DollarsPerPoint { get; set; }
        public int? ExpirationMonths { get; set; }
        public string? BonusType { get; set; }
        public decimal? BonusMultiplier { get; set; }
        public int? FlatPointsPerUnit { get; set; }
        public string? ScopeType { get; set; }
        public string? ScopeId { get; set; }
        public string? TimeWindowType { get; set; }
        public int? RecurringDayOfWeek { get; set; }
        public TimeSpan? RecurringStartTime { get; set; }
        public TimeSpan? RecurringEndTime { get; set; }
        public DateTimeOffset? DateRangeStart { get; set; }
        public DateTimeOffset? DateRangeEnd { get; set; }
    }
}
