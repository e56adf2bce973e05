/*
 * Stores app users in the AppUsers table, each with a PIN kept only as a salted PBKDF2 hash. Every
 * public method opens its own connection from the shared DatabaseService and disposes it before
 * returning. EnsureDefaultAdmin seeds a first admin through Add when the table is empty. Update
 * refuses to demote or deactivate the last active admin. VerifyPin rehashes a typed PIN with the
 * stored salt and compares the two hashes in fixed time. Role codes outside UserRoles.All become
 * Cashier on both insert and update.
 */
using QuaneZa.Models;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace QuaneZa.Data;

public sealed class UserRepository
{
    readonly DatabaseService _database;
    public UserRepository(DatabaseService database) { _database = database; }

    /// <summary>
    /// Seeds only when the table has no rows at all, inactive users included; the seeded admin gets
    /// a known PIN and the flag that asks for a PIN change at login.
    /// </summary>
    public void EnsureDefaultAdmin()
    {
        using var connection = _database.OpenConnection();
        using var count = connection.CreateCommand();
        count.CommandText = "SELECT COUNT(*) FROM AppUsers;";
        if (Convert.ToInt64(count.ExecuteScalar()) > 0) return;
        Add("Admin", "Admin", "0000", true, true);
    }

    /// <summary>
    /// Active users come first, then rows sort by role code and by case-insensitive name.
    /// ToLocalTime treats the parsed, unspecified-kind CreatedAtUtc text as UTC. Text that fails to
    /// parse gives the current local time instead.
    /// </summary>
    public IReadOnlyList<UserAccount> GetAll()
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT Id, DisplayName, RoleCode, IsActive, CreatedAtUtc, MustChangePinAtLogin
            FROM AppUsers
            ORDER BY IsActive DESC, RoleCode, DisplayName COLLATE NOCASE;
            """;
        var items = new List<UserAccount>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            items.Add(new UserAccount
            {
                Id = reader.GetInt64(0),
                DisplayName = reader.GetString(1),
                RoleCode = reader.GetString(2),
                IsActive = reader.GetInt64(3) != 0,
                CreatedAt = DateTime.TryParse(reader.GetString(4), out var utc)
                    ? utc.ToLocalTime()
                    : DateTime.Now,
                MustChangePinAtLogin = reader.GetInt64(5) != 0
            });
        return items;
    }

    /// <summary>
    /// Returns null when no row has this id; inactive users are still returned.
    /// </summary>
    public UserAccount? GetById(long id)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT Id, DisplayName, RoleCode, IsActive, CreatedAtUtc, MustChangePinAtLogin
            FROM AppUsers
            WHERE Id = $id
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$id", id);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        return new UserAccount
        {
            Id = reader.GetInt64(0),
            DisplayName = reader.GetString(1),
            RoleCode = reader.GetString(2),
            IsActive = reader.GetInt64(3) != 0,
            CreatedAt = DateTime.TryParse(reader.GetString(4), out var u)
                ? u.ToLocalTime()
                : DateTime.Now,
            MustChangePinAtLogin = reader.GetInt64(5) != 0
        };
    }

    /// <summary>
    /// Each call draws a fresh 16-byte salt, so two users with the same PIN store different hashes.
    /// The name is trimmed, and the new row id comes back from the same batch through
    /// last_insert_rowid.
    /// </summary>
    public long Add(string displayName, string roleCode, string pin, bool isActive, bool mustChangePin = false)
    {
        roleCode = NormalizeRole(roleCode);
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = HashPin(pin, salt);
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO AppUsers (DisplayName, RoleCode, PinHash, PinSalt, IsActive, MustChangePinAtLogin, CreatedAtUtc, UpdatedAtUtc)
            VALUES ($name, $role, $hash, $salt, $active, $mustChange, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$name", displayName.Trim());
        command.Parameters.AddWithValue("$role", roleCode);
        command.Parameters.Add("$hash", SqliteType.Blob).Value = hash;
        command.Parameters.Add("$salt", SqliteType.Blob).Value = salt;
        command.Parameters.AddWithValue("$active", isActive ? 1 : 0);
        command.Parameters.AddWithValue("$mustChange", mustChangePin ? 1 : 0);
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Overwrites the name, role and active flag. The PIN changes only when newPin has non-blank
    /// text, and setting one clears the must-change flag. An id with no row updates nothing and
    /// raises no error.
    /// </summary>
    public void Update(long id, string displayName, string roleCode, bool isActive, string? newPin = null)
    {
        roleCode = NormalizeRole(roleCode);
        using var connection = _database.OpenConnection();

        // Prevent deactivating or downgrading the last active admin.
        if (!isActive || roleCode != "Admin")
        {
            // One query returns the target's role only if that user is active, plus the count of
            // active admins. Example: demoting the only active admin to Cashier reads Admin and 1,
            // so the update is rejected; with two active admins it goes ahead.
            using var guard = connection.CreateCommand();
            guard.CommandText = """
                SELECT
                    (SELECT RoleCode FROM AppUsers WHERE Id = $id AND IsActive = 1),
                    (SELECT COUNT(*) FROM AppUsers WHERE RoleCode = 'Admin' AND IsActive = 1);
                """;
            guard.Parameters.AddWithValue("$id", id);
            using var gr = guard.ExecuteReader();
            // A NULL first column means the user is inactive or absent, so no active admin would
            // be lost.
            if (gr.Read() && !gr.IsDBNull(0) && gr.GetString(0) == "Admin" && gr.GetInt64(1) <= 1)
                throw new InvalidOperationException("LAST_ACTIVE_ADMIN");
        }

        using var command = connection.CreateCommand();
        if (string.IsNullOrWhiteSpace(newPin))
        {
            command.CommandText = """
                UPDATE AppUsers
                SET DisplayName = $name, RoleCode = $role, IsActive = $active, UpdatedAtUtc = CURRENT_TIMESTAMP
                WHERE Id = $id;
                """;
        }
        else
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            var hash = HashPin(newPin, salt);
            command.CommandText = """
                UPDATE AppUsers
                SET DisplayName = $name, RoleCode = $role, IsActive = $active,
                    PinHash = $hash, PinSalt = $salt, MustChangePinAtLogin = 0, UpdatedAtUtc = CURRENT_TIMESTAMP
                WHERE Id = $id;
                """;
            command.Parameters.Add("$hash", SqliteType.Blob).Value = hash;
            command.Parameters.Add("$salt", SqliteType.Blob).Value = salt;
        }
        // The parameters both statements share are added after the branch, so either command text
        // finds them.
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$name", displayName.Trim());
        command.Parameters.AddWithValue("$role", roleCode);
        command.Parameters.AddWithValue("$active", isActive ? 1 : 0);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// An unknown or inactive user returns false before any hashing.
    /// </summary>
    public bool VerifyPin(long userId, string pin)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT PinHash, PinSalt, IsActive FROM AppUsers WHERE Id = $id LIMIT 1;";
        command.Parameters.AddWithValue("$id", userId);
        using var reader = command.ExecuteReader();
        if (!reader.Read() || reader.GetInt64(2) == 0) return false;
        var expected = (byte[])reader[0];
        var salt = (byte[])reader[1];
        var actual = HashPin(pin, salt);
        // The comparison takes the same time wherever the bytes first differ; both sides are
        // 32-byte PBKDF2 outputs.
        return CryptographicOperations.FixedTimeEquals(expected, actual);
    }

    /// <summary>
    /// Changing the iteration count, the algorithm or the output length makes every stored hash
    /// fail verification.
    /// </summary>
    static byte[] HashPin(string pin, byte[] salt)
    {
        const int iterations = 100_000;
        return Rfc2898DeriveBytes.Pbkdf2(pin, salt, iterations, HashAlgorithmName.SHA256, 32);
    }

    /// <summary>
    /// Matching uses Contains on UserRoles.All, and a code absent from it is stored as Cashier
    /// rather than rejected.
    /// </summary>
    static string NormalizeRole(string roleCode)
        => UserRoles.All.Contains(roleCode) ? roleCode : "Cashier";
}
