/*
 * Runs stock-count sessions for one warehouse at a time, keeping a session and its per-product
 * rows in the database. StartSession opens a Draft session and snapshots every active product's
 * balance as SystemQuantity with a count of zero. SetCount then records counted quantities one
 * product at a time. CompleteSession turns the counts into the new stock balances, logs the
 * differences as movements and marks the session Completed. GetItems and GetRecentSessions read
 * sessions back for display, with names localised.
 */
using System.Globalization;
using QuaneZa.Models;
using QuaneZa.Services;
using Microsoft.Data.Sqlite;

namespace QuaneZa.Data;

public sealed class InventoryRepository
{
    private readonly DatabaseService _database;

    public InventoryRepository(DatabaseService database) => _database = database;

    /// <summary>
    /// Works inside one transaction, so a failed step leaves no half-built session; the session
    /// number is generated before the connection is opened.
    /// </summary>
    public long StartSession(long warehouseId)
    {
        string number = DatabaseService.NewNumber("INV", milliseconds: true);
        using SqliteConnection connection = _database.OpenConnection();
        using SqliteTransaction transaction = connection.BeginTransaction();

        using (SqliteCommand check = connection.CreateCommand())
        {
            check.Transaction = transaction;
            // At most one Draft session may exist per warehouse; a second StartSession for the
            // same warehouse throws SESSION_ALREADY_OPEN and the transaction is rolled back on
            // dispose.
            check.CommandText = "SELECT COUNT(*) FROM InventorySessions WHERE WarehouseId=$w AND Status='Draft';";
            check.Parameters.AddWithValue("$w", warehouseId);
            if (Convert.ToInt64(check.ExecuteScalar(), CultureInfo.InvariantCulture) > 0)
                throw new InvalidOperationException("SESSION_ALREADY_OPEN");
        }

        long id;
        using (SqliteCommand insert = connection.CreateCommand())
        {
            insert.Transaction = transaction;
            // The insert and last_insert_rowid run in one command, so the scalar returned is the
            // new session's Id.
            insert.CommandText = @"INSERT INTO InventorySessions(SessionNumber,WarehouseId,Status,StartedAtUtc)
VALUES($n,$w,'Draft',CURRENT_TIMESTAMP);
SELECT last_insert_rowid();";
            insert.Parameters.AddWithValue("$n", number);
            insert.Parameters.AddWithValue("$w", warehouseId);
            id = Convert.ToInt64(insert.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        using (SqliteCommand items = connection.CreateCommand())
        {
            items.Transaction = transaction;
            // Snapshots every active product, including ones with no balance row in this
            // warehouse, which get SystemQuantity 0 through the LEFT JOIN; all counts start at 0.
            items.CommandText = @"INSERT INTO InventorySessionItems(InventorySessionId,ProductId,SystemQuantity,CountedQuantity)
SELECT $sessionId, p.Id, COALESCE(sb.Quantity,0), 0
FROM Products p
LEFT JOIN StockBalances sb ON sb.ProductId=p.Id AND sb.WarehouseId=$warehouseId
WHERE p.IsActive=1;";
            items.Parameters.AddWithValue("$sessionId", id);
            items.Parameters.AddWithValue("$warehouseId", warehouseId);
            items.ExecuteNonQuery();
        }

        transaction.Commit();
        return id;
    }

    public IReadOnlyList<InventoryCountItem> GetItems(long sessionId)
    {
        using SqliteConnection connection = _database.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // Barcode falls back to an empty string when there is no primary barcode; rows are sorted
        // by the custom name or else by the raw name key, ignoring case, not by the localised
        // text.
        command.CommandText = @"SELECT i.ProductId,p.NameKey,p.CustomName,p.Sku,COALESCE(pb.Barcode,''),i.SystemQuantity,i.CountedQuantity
FROM InventorySessionItems i
JOIN Products p ON p.Id=i.ProductId
LEFT JOIN ProductBarcodes pb ON pb.ProductId=p.Id AND pb.IsPrimary=1
WHERE i.InventorySessionId=$id
ORDER BY COALESCE(p.CustomName,p.NameKey) COLLATE NOCASE;";
        command.Parameters.AddWithValue("$id", sessionId);
        List<InventoryCountItem> items = [];
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // CustomName wins when present; otherwise the NameKey is looked up through
            // LocalizationService.
            string name = reader.IsDBNull(2) ? LocalizationService.Get(reader.GetString(1)) : reader.GetString(2);
            items.Add(new()
            {
                ProductId = reader.GetInt32(0),
                Name = name,
                Sku = reader.GetString(3),
                Barcode = reader.GetString(4),
                SystemQuantity = reader.GetInt32(5),
                CountedQuantity = reader.GetInt32(6)
            });
        }
        return items;
    }

    public void SetCount(long sessionId, int productId, int countedQuantity)
    {
        using SqliteConnection connection = _database.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = @"UPDATE InventorySessionItems SET CountedQuantity=$q
WHERE InventorySessionId=$s AND ProductId=$p;";
        // Negative counts are clamped to zero, so -3 is stored as 0; an unknown session or product
        // simply updates no row, and the session's status is not checked.
        command.Parameters.AddWithValue("$q", Math.Max(0, countedQuantity));
        command.Parameters.AddWithValue("$s", sessionId);
        command.Parameters.AddWithValue("$p", productId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Applies the counts of a Draft session atomically: balances, movements and the status change
    /// commit together or not at all.
    /// </summary>
    public void CompleteSession(long sessionId)
    {
        using SqliteConnection connection = _database.OpenConnection();
        using SqliteTransaction transaction = connection.BeginTransaction();
        long warehouseId;
        using (SqliteCommand warehouse = connection.CreateCommand())
        {
            warehouse.Transaction = transaction;
            warehouse.CommandText = "SELECT WarehouseId FROM InventorySessions WHERE Id=$id AND Status='Draft';";
            warehouse.Parameters.AddWithValue("$id", sessionId);
            // Only a Draft session yields a warehouse; a missing or already completed session
            // returns null and throws SESSION_NOT_FOUND.
            warehouseId = Convert.ToInt64(warehouse.ExecuteScalar() ?? throw new InvalidOperationException("SESSION_NOT_FOUND"), CultureInfo.InvariantCulture);
        }

        List<(int ProductId, int Counted, int Difference)> items = [];
        // The rows are read into a list first, so the reader is disposed before the per-product
        // writes run on the same connection and transaction.
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The difference is measured against the balance as it is now, not the SystemQuantity
            // snapshot: counted 8 against a current balance of 10 gives -2, and a missing balance
            // row counts as 0.
            command.CommandText = @"SELECT i.ProductId, i.CountedQuantity, i.CountedQuantity - COALESCE(sb.Quantity,0)
FROM InventorySessionItems i
LEFT JOIN StockBalances sb ON sb.ProductId=i.ProductId AND sb.WarehouseId=$w
WHERE i.InventorySessionId=$id;";
            command.Parameters.AddWithValue("$id", sessionId);
            command.Parameters.AddWithValue("$w", warehouseId);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read()) items.Add((reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2)));
        }

        foreach ((int productId, int counted, int difference) in items)
        {
            using (SqliteCommand upsert = connection.CreateCommand())
            {
                upsert.Transaction = transaction;
                // Upserts the balance to the counted quantity, creating the row if the product had
                // none in this warehouse.
                upsert.CommandText = @"INSERT INTO StockBalances(ProductId,WarehouseId,Quantity,UpdatedAtUtc)
VALUES($p,$w,$q,CURRENT_TIMESTAMP)
ON CONFLICT(ProductId,WarehouseId) DO UPDATE SET Quantity=excluded.Quantity, UpdatedAtUtc=CURRENT_TIMESTAMP;";
                upsert.Parameters.AddWithValue("$p", productId);
                upsert.Parameters.AddWithValue("$w", warehouseId);
                upsert.Parameters.AddWithValue("$q", counted);
                upsert.ExecuteNonQuery();
            }
            // A movement is logged only when the stock actually changes, referencing this session
            // as its source.
            if (difference != 0)
            {
                using SqliteCommand movement = connection.CreateCommand();
                movement.Transaction = transaction;
                movement.CommandText = @"INSERT INTO InventoryMovements(ProductId,WarehouseId,QuantityDelta,MovementType,ReferenceType,ReferenceId,CreatedAtUtc)
VALUES($p,$w,$d,'Inventory','InventorySession',$r,CURRENT_TIMESTAMP);";
                movement.Parameters.AddWithValue("$p", productId);
                movement.Parameters.AddWithValue("$w", warehouseId);
                movement.Parameters.AddWithValue("$d", difference);
                movement.Parameters.AddWithValue("$r", sessionId);
                movement.ExecuteNonQuery();
            }
        }

        using (SqliteCommand complete = connection.CreateCommand())
        {
            complete.Transaction = transaction;
            complete.CommandText = "UPDATE InventorySessions SET Status='Completed',CompletedAtUtc=CURRENT_TIMESTAMP WHERE Id=$id;";
            complete.Parameters.AddWithValue("$id", sessionId);
            complete.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Returns the newest sessions first, at most limit of them.
    /// </summary>
    public IReadOnlyList<InventorySessionSummary> GetRecentSessions(int limit = 20)
    {
        using SqliteConnection connection = _database.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = @"SELECT s.Id,s.SessionNumber,w.NameRu,w.NameAz,s.Status,s.StartedAtUtc,
       COALESCE(SUM(CASE WHEN i.CountedQuantity<>i.SystemQuantity THEN 1 ELSE 0 END),0)
FROM InventorySessions s
JOIN Warehouses w ON w.Id=s.WarehouseId
LEFT JOIN InventorySessionItems i ON i.InventorySessionId=s.Id
GROUP BY s.Id
ORDER BY s.Id DESC
LIMIT $limit;";
        command.Parameters.AddWithValue("$limit", limit);
        // Picks the NameAz column when the UI language starts with "az" and NameRu otherwise.
        bool az = LocalizationService.CurrentLanguage.StartsWith("az", StringComparison.OrdinalIgnoreCase);
        List<InventorySessionSummary> sessions = [];
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // CURRENT_TIMESTAMP stores UTC text, so the parsed value is marked as UTC; unparseable
            // text falls back to the current time.
            DateTime started = DateTime.TryParse(reader.GetString(5), out DateTime parsed)
                ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
                : DateTime.UtcNow;
            sessions.Add(new()
            {
                Id = reader.GetInt64(0),
                SessionNumber = reader.GetString(1),
                WarehouseName = reader.GetString(az ? 3 : 2),
                Status = reader.GetString(4),
                StartedAt = started,
                Differences = Convert.ToInt32(reader.GetInt64(6), CultureInfo.InvariantCulture)
            });
        }
        return sessions;
    }
}
