using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Microsoft.Data.SqlClient;
using Dormetor.Domain;

namespace Dormetor.Data;

// Dapper-based data access for the admin access-control configuration: the Role->Access Level
// (AdminRoleAccess) and Role->Feature matrix (AdminRoleFeaturePermission). Configuration only,
// NEVER read on the checkout path, so no performance target. All
// SQL is parameterized.
public sealed class AdminAccessControlRepository
{
    private readonly string _connectionString;

    public AdminAccessControlRepository(string connectionString)
    {
        _connectionString = connectionString;
    }

    public IReadOnlyList<AdminRoleAccessRecord> GetAllRoleAccess()
    {
        using var connection = new SqlConnection(_connectionString);
        // Rows come back sorted by RoleName, so callers see a stable order; the feature-permission
        // query below has no ORDER BY and its order is whatever the server returns.
        return connection.Query<RoleAccessRow>(
                "SELECT RoleName, IsFullAdmin FROM AdminRoleAccess ORDER BY RoleName")
            .Select(r => new AdminRoleAccessRecord(r.RoleName, r.IsFullAdmin))
            .ToList();
    }

    public IReadOnlyList<AdminRoleFeaturePermissionRecord> GetAllFeaturePermissions()
    {
        using var connection = new SqlConnection(_connectionString);
        // FeatureKey and Level are stored as enum names (written with ToString in SaveRole);
        // Enum.Parse is case-sensitive and throws on an unknown or renamed name, so renaming an
        // enum member breaks reads of existing rows.
        return connection.Query<FeaturePermissionRow>(
                "SELECT RoleName, FeatureKey, Level FROM AdminRoleFeaturePermission")
            .Select(r => new AdminRoleFeaturePermissionRecord(
                r.RoleName,
                (FeatureKey)Enum.Parse(typeof(FeatureKey), r.FeatureKey),
                (PermissionLevel)Enum.Parse(typeof(PermissionLevel), r.Level)))
            .ToList();
    }

    // Replace a role's full configuration; the caller supplies a complete feature list for the
    // role (the editor matrix). Upserts the role's access flag, then delete-and-reinsert its
    // feature-permission set in one transaction so the matrix is never left half-written.
    public void SaveRole(
        AdminRoleAccessRecord roleAccess,
        IReadOnlyList<AdminRoleFeaturePermissionRecord> featurePermissionsForRole)
    {
        using var connection = new SqlConnection(_connectionString);
        connection.Open();
        using var transaction = connection.BeginTransaction();
        // HOLDLOCK keeps the key range locked between the match test and the insert, so two
        // concurrent saves of a new role cannot both take the NOT MATCHED branch and insert
        // duplicates.
        connection.Execute(
            @"MERGE AdminRoleAccess WITH (HOLDLOCK) AS target
              USING (SELECT @RoleName AS RoleName) AS source
              ON target.RoleName = source.RoleName
              WHEN MATCHED THEN UPDATE SET IsFullAdmin = @IsFullAdmin
              WHEN NOT MATCHED THEN INSERT (RoleName, IsFullAdmin) VALUES (@RoleName, @IsFullAdmin);",
            new { roleAccess.RoleName, roleAccess.IsFullAdmin },
            transaction: transaction);
        // The old set is deleted before reinserting, so a feature left out of the list loses its
        // row; an empty list leaves the role with no feature permissions.
        connection.Execute(
            "DELETE FROM AdminRoleFeaturePermission WHERE RoleName = @RoleName",
            new { roleAccess.RoleName },
            transaction: transaction);
        foreach (var p in featurePermissionsForRole)
        {
            // Each row's own RoleName is written, not roleAccess.RoleName, so the caller must pass
            // permissions whose RoleName matches the role being saved.
            connection.Execute(
                "INSERT INTO AdminRoleFeaturePermission (RoleName, FeatureKey, Level) VALUES (@RoleName, @FeatureKey, @Level)",
                new { p.RoleName, FeatureKey = p.FeatureKey.ToString(), Level = p.Level.ToString() },
                transaction: transaction);
        }
        // Without Commit, disposing the transaction rolls back every step, so an exception
        // anywhere leaves the previous configuration intact.
        transaction.Commit();
    }

    // Remove a role entirely: its feature-permission rows and its access flag. In one transaction.
    public void DeleteRole(string roleName)
    {
        using var connection = new SqlConnection(_connectionString);
        connection.Open();
        using var transaction = connection.BeginTransaction();
        // Permission rows are removed before the access flag, the order a foreign key from the
        // feature table to AdminRoleAccess would require.
        connection.Execute(
            "DELETE FROM AdminRoleFeaturePermission WHERE RoleName = @roleName",
            new { roleName },
            transaction: transaction);
        connection.Execute(
            "DELETE FROM AdminRoleAccess WHERE RoleName = @roleName",
            new { roleName },
            transaction: transaction);
        transaction.Commit();
    }

    private sealed class RoleAccessRow
    {
        public string RoleName { get; set; } = string.Empty;
        public bool IsFullAdmin { get; set; }
    }

    private sealed class FeaturePermissionRow
    {
        public string RoleName { get; set; } = string.Empty;
        public string FeatureKey { get; set; } = string.Empty;
        public string Level { get; set; } = string.Empty;
    }
}
