/*
 * Stores under-cost sale rules in the UnderCostRule table and rebuilds them as domain objects.
 * Save upserts a whole rule by Id, writing Mode as the enum member's name and the store and role
 * lists as JSON text. Every read goes through the private RuleRow shape and Map, which reverses
 * those conversions through UnderCostRule.Restore. Renaming an UnderCostSaleMode member therefore
 * stops rules saved under the old name from loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Data.SqlClient;
using Dormetor.Domain;
using Dormetor.Domain.Ports;

namespace Dormetor.Data;

public sealed class UnderCostRuleRepository : IUnderCostRuleRepository
{
    private readonly string _connectionString;

    public UnderCostRuleRepository(string connectionString) => _connectionString = connectionString;

    public void Save(UnderCostRule rule)
    {
        using var connection = new SqlConnection(_connectionString);
        // Every column is overwritten on a match, so Save replaces the stored rule as a whole
        // rather than patching selected fields.
        connection.Execute(
            """
            MERGE UnderCostRule AS target
              USING (SELECT @Id AS Id) AS source
              ON target.Id = source.Id
              WHEN MATCHED THEN UPDATE SET
                  Mode = @Mode, IsEnabled = @IsEnabled, RequireOverrideReason = @RequireOverrideReason,
                  LogEveryOverride = @LogEveryOverride, StoreIdsJson = @StoreIdsJson,
                  AuthorizedPosUserRolesJson = @AuthorizedPosUserRolesJson,
                  MinimumMarginPercent = @MinimumMarginPercent, MinimumMarginAmount = @MinimumMarginAmount
              WHEN NOT MATCHED THEN INSERT
                  (Id, Mode, IsEnabled, RequireOverrideReason, LogEveryOverride, StoreIdsJson, AuthorizedPosUserRolesJson, MinimumMarginPercent, MinimumMarginAmount)
              VALUES
                  (@Id, @Mode, @IsEnabled, @RequireOverrideReason, @LogEveryOverride, @StoreIdsJson, @AuthorizedPosUserRolesJson, @MinimumMarginPercent, @MinimumMarginAmount);
            """,
            new
            {
                rule.Id,
                Mode                  = rule.Mode.ToString(),
                rule.IsEnabled,
                rule.RequireOverrideReason,
                rule.LogEveryOverride,
                StoreIdsJson          = JsonStringList.Serialize(rule.StoreIds),
                AuthorizedPosUserRolesJson             = JsonStringList.Serialize(rule.AuthorizedPosUserRoles),
                rule.MinimumMarginPercent,
                rule.MinimumMarginAmount
            });
    }

    public UnderCostRule? FindById(Guid id)
    {
        using var connection = new SqlConnection(_connectionString);
        // QuerySingleOrDefault returns null when no row has the Id and throws if more than one row
        // shares it.
        var row = connection.QuerySingleOrDefault<RuleRow>(
            "SELECT * FROM UnderCostRule WHERE Id = @id", new { id });
        return row is null ? null : Map(row);
    }

    public IReadOnlyList<UnderCostRule> GetActiveForStore(string storeId)
    {
        using var connection = new SqlConnection(_connectionString);
        // Only IsEnabled is filtered in SQL. Every enabled rule is then mapped, and
        // IsActiveForStore decides the store match in memory, so the work grows with the number of
        // enabled rules rather than with the matches.
        return connection.Query<RuleRow>("SELECT * FROM UnderCostRule WHERE IsEnabled = 1")
            .Select(Map)
            .Where(r => r.IsActiveForStore(storeId))
            .ToList();
    }

    /// <summary>
    /// Loads disabled rules too, unlike GetActiveForStore.
    /// </summary>
    public IReadOnlyList<UnderCostRule> GetAll()
    {
        using var connection = new SqlConnection(_connectionString);
        return connection.Query<RuleRow>("SELECT * FROM UnderCostRule")
            .Select(Map)
            .ToList();
    }

    /// <summary>
    /// Enum.Parse here is case-sensitive and throws ArgumentException for a Mode string that names
    /// no member, so one such row makes GetAll or GetActiveForStore fail as a whole.
    /// </summary>
    private static UnderCostRule Map(RuleRow row) => UnderCostRule.Restore(
        row.Id,
        (UnderCostSaleMode)Enum.Parse(typeof(UnderCostSaleMode), row.Mode),
        row.IsEnabled,
        row.RequireOverrideReason,
        row.LogEveryOverride,
        JsonStringList.Deserialize(row.StoreIdsJson),
        JsonStringList.Deserialize(row.AuthorizedPosUserRolesJson),
        row.MinimumMarginPercent,
        row.MinimumMarginAmount);

    /// <summary>
    /// Receives SELECT * by column name. The "[]" defaults give Map an empty JSON list when a
    /// property is not assigned, and the nullable margins let either minimum be absent.
    /// </summary>
    private sealed class RuleRow
    {
        public Guid Id                 { get; set; }
        public string Mode             { get; set; } = string.Empty;
        public bool IsEnabled          { get; set; }
        public bool RequireOverrideReason { get; set; }
        public bool LogEveryOverride   { get; set; }
        public string StoreIdsJson     { get; set; } = "[]";
        public string AuthorizedPosUserRolesJson { get; set; } = "[]";
        public decimal? MinimumMarginPercent { get; set; }
        public decimal? MinimumMarginAmount  { get; set; }
    }
}
