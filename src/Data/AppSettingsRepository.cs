/*
 * Stores settings as text key-value rows in AppSettings, opening a connection per call; the typed
 * helpers go through Get and Set, writing bools as "1"/"0" and ints as plain text.
 */
using Microsoft.Data.Sqlite;

namespace QuaneZa.Data;

public sealed class AppSettingsRepository
{
    private readonly DatabaseService _database;

    public AppSettingsRepository(DatabaseService database)
    {
        _database = database;
    }

    public string Get(string key, string fallback = "")
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Value FROM AppSettings WHERE Key = $key LIMIT 1;";
        command.Parameters.AddWithValue("$key", key);
        // The fallback is returned when no row exists or Value is not a string, such as NULL.
        return command.ExecuteScalar() as string ?? fallback;
    }

    public bool GetBool(string key, bool fallback = false)
    {
        var raw = Get(key, fallback ? "1" : "0");
        // True for "1" or any case of "true"; a stored value like "yes" reads as false even when
        // fallback is true.
        return raw == "1" || bool.TryParse(raw, out var parsed) && parsed;
    }

    public int GetInt(string key, int fallback)
    {
        return int.TryParse(Get(key, fallback.ToString()), out var parsed) ? parsed : fallback;
    }

    public void Set(string key, string value)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        // Upsert: ON CONFLICT(Key) requires Key to be unique, and an existing row keeps its key
        // while Value and UpdatedAtUtc are replaced.
        command.CommandText = """
            INSERT INTO AppSettings (Key, Value, UpdatedAtUtc)
            VALUES ($key, $value, CURRENT_TIMESTAMP)
            ON CONFLICT(Key) DO UPDATE SET
                Value = excluded.Value,
                UpdatedAtUtc = CURRENT_TIMESTAMP;
            """;
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        command.ExecuteNonQuery();
    }

    public void SetBool(string key, bool value) => Set(key, value ? "1" : "0");
    public void SetInt(string key, int value) => Set(key, value.ToString());
}
