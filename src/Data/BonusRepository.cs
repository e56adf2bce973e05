/*
 * Manages customer bonus points: the earn and maximum-spend percentages kept in app settings, a
 * customer's current point balance and a list of recent bonus transactions. Settings go through an
 * AppSettingsRepository built on the same database, and each query opens its own connection.
 */
using System;
using System.Collections.Generic;
using QuaneZa.Models;
using Microsoft.Data.Sqlite;

namespace QuaneZa.Data;

public sealed class BonusRepository
{
    private readonly DatabaseService _database;
    private readonly AppSettingsRepository _settings;

    public BonusRepository(DatabaseService database)
    {
        _database = database;
        _settings = new AppSettingsRepository(database);
    }

    /// <summary>
    /// Clamped on read as well as on save, so an out-of-range stored value, such as 80, still comes
    /// back as 50.
    /// </summary>
    public int EarnPercent => Math.Clamp(_settings.GetInt("bonus.earnPercent", 2), 0, 50);
    public int MaxSpendPercent => Math.Clamp(_settings.GetInt("bonus.maxSpendPercent", 30), 0, 100);

    public void SaveSettings(int earnPercent, int maxSpendPercent)
    {
        _settings.SetInt("bonus.earnPercent", Math.Clamp(earnPercent, 0, 50));
        _settings.SetInt("bonus.maxSpendPercent", Math.Clamp(maxSpendPercent, 0, 100));
    }

    public int GetBalance(long customerId)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COALESCE(BonusPoints,0) FROM Customers WHERE Id=$id;";
        command.Parameters.AddWithValue("$id", customerId);
        // A missing customer makes ExecuteScalar return null, and a NULL balance is turned into 0
        // by COALESCE, so both cases give 0.
        return Convert.ToInt32(command.ExecuteScalar() ?? 0, System.Globalization.CultureInfo.InvariantCulture);
    }

    public List<BonusTransactionItem> GetRecent(int limit = 100)
    {
        using var connection = _database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
        SELECT b.Id, b.CustomerId, COALESCE(c.Name,''), b.PointsDelta, b.ReasonCode,
               COALESCE(b.ReferenceNumber,''), b.CreatedAtUtc
        FROM BonusTransactions b
        LEFT JOIN Customers c ON c.Id=b.CustomerId
        ORDER BY b.Id DESC LIMIT $limit;
        """;
        // Values below 1 become 1 and values above 500 become 500.
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 500));

        var result = new List<BonusTransactionItem>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Timestamps are stored as text and are treated as UTC once parsed.
            var created = DateTime.SpecifyKind(DateTime.Parse(reader.GetString(6),
                System.Globalization.CultureInfo.InvariantCulture), DateTimeKind.Utc);
            result.Add(new BonusTransactionItem
            {
                Id = reader.GetInt64(0),
                CustomerId = reader.GetInt64(1),
                CustomerName = reader.GetString(2),
                PointsDelta = reader.GetInt32(3),
                ReasonCode = reader.GetString(4),
                ReferenceNumber = reader.GetString(5),
                CreatedAt = created
            });
        }

        return result;
    }
}
