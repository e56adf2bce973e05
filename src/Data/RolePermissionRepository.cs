/*
 * Keeps per-role permission overrides in the RolePermissions table, one row per role and
 * permission code, each with an allowed flag. GetOverrides reads all rows for a role into a map.
 * Set inserts a row or overwrites the flag through an upsert on the (RoleCode, PermissionCode)
 * conflict target. ResetRole deletes every row for a role. Each call opens and disposes its own
 * connection, so the methods share no state beyond the database.
 */
using Microsoft.Data.Sqlite;

namespace QuaneZa.Data;

public sealed class RolePermissionRepository
{
    private readonly DatabaseService _database;

    public RolePermissionRepository(DatabaseService database)
    {
        _database = database;
    }

    public Dictionary<string, bool> GetOverrides(string roleCode)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT PermissionCode, IsAllowed FROM RolePermissions WHERE RoleCode = $role;";
        command.Parameters.AddWithValue("$role", roleCode);
        var result = new Dictionary<string, bool>();
        using var reader = command.ExecuteReader();
        while (reader.Read()) result[reader.GetString(0)] = reader.GetInt64(1) != 0;
        return result;
    }

    public void Set(string roleCode, string permissionCode, bool allowed)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO RolePermissions (RoleCode, PermissionCode, IsAllowed)
VALUES ($role, $code, $allowed)
ON CONFLICT(RoleCode, PermissionCode) DO UPDATE SET IsAllowed = excluded.IsAllowed;
""";
        command.Parameters.AddWithValue("$role", roleCode);
        command.Parameters.AddWithValue("$code", permissionCode);
        command.Parameters.AddWithValue("$allowed", allowed ? 1 : 0);
        command.ExecuteNonQuery();
    }

    public void ResetRole(string roleCode)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM RolePermissions WHERE RoleCode = $role;";
        command.Parameters.AddWithValue("$role", roleCode);
        command.ExecuteNonQuery();
    }
}
